// Stand-in for Intuit's SDK and the QuickBooks company: QueryService, DataService and the query language over the company.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Intuit.Ipp.Core;
using Intuit.Ipp.Data;

namespace Intuit.Ipp.QueryFilter
{
    public enum QueryOperationType { query, report, changedata }

    public class QueryService<T> where T : IEntity
    {
        private readonly ServiceContext _serviceContext;

        public QueryService(ServiceContext serviceContext)
        {
            _serviceContext = serviceContext;
        }

        /// <summary>Runs SELECT * FROM entity [WHERE f = v {AND ...}] [ORDERBY f [ASC|DESC]] [STARTPOSITION n] [MAXRESULTS n | MAX n].</summary>
        public ReadOnlyCollection<T> ExecuteIdsQuery(string idsQuery, QueryOperationType queryOperationType = QueryOperationType.query)
        {
            return new ReadOnlyCollection<T>(IdsQuery.Run(_serviceContext, idsQuery).Cast<T>().ToList());
        }
    }

    /// <summary>Parses and evaluates the QuickBooks query language over the company's entities by reflection.</summary>
    internal static class IdsQuery
    {
        /// <summary>
        /// The only symbols this pattern reads are = and *, so a query using &lt;, &gt;, &lt;=,
        /// &gt;=, IN or LIKE fails here with a parse error, although QuickBooks accepts those
        /// operators.
        /// </summary>
        private static readonly Regex TokenPattern = new(@"\G\s*(?:'(?<str>(?:\\.|[^'\\])*)'|(?<word>[A-Za-z0-9_.\-]+)|(?<sym>[=*]))", RegexOptions.Compiled);

        private sealed record Token(string Text, bool Quoted);

        public static List<IntuitEntity> Run(ServiceContext context, string query)
        {
            QboCompany.CheckToken(context);
            var tokens = Tokenize(query ?? "");
            int pos = 0;
            Token Next() => pos < tokens.Count ? tokens[pos++] : throw ParseError("unexpected end of query");
            bool IsWord(string word) => pos < tokens.Count && !tokens[pos].Quoted && tokens[pos].Text.Equals(word, StringComparison.OrdinalIgnoreCase);
            void Expect(string word)
            {
                if (!IsWord(word))
                    throw ParseError($"expected {word}");
                pos++;
            }

            Expect("SELECT");
            // Only SELECT * is accepted, so a field list or COUNT(*), both of which QuickBooks
            // allows, fails here with a parse error.
            Expect("*");
            Expect("FROM");
            var entityName = Next().Text;
            var entityType = typeof(IEntity).Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(IntuitEntity).IsAssignableFrom(t)
                && t.Name.Equals(entityName, StringComparison.OrdinalIgnoreCase)) ?? throw ParseError($"invalid entity '{entityName}'");

            var conditions = new List<(PropertyInfo property, Token literal)>();
            PropertyInfo orderBy = null;
            bool descending = false;
            int start = 1, max = 100;
            while (pos < tokens.Count)
            {
                if (IsWord("WHERE") || IsWord("AND"))
                {
                    pos++;
                    var property = Field(entityType, Next().Text);
                    Expect("=");
                    conditions.Add((property, Next()));
                }
                else if (IsWord("ORDERBY"))
                {
                    pos++;
                    orderBy = Field(entityType, Next().Text);
                    descending = IsWord("DESC");
                    if (descending || IsWord("ASC"))
                        pos++;
                }
                else if (IsWord("STARTPOSITION"))
                {
                    pos++;
                    start = Number(Next());
                }
                else if (IsWord("MAXRESULTS") || IsWord("MAX"))
                {
                    pos++;
                    max = Math.Min(Number(Next()), 1000);
                }
                else
                {
                    throw ParseError($"unexpected '{tokens[pos].Text}'");
                }
            }

            IEnumerable<IntuitEntity> rows = QboCompany.Rows(context, entityType)
                .Where(row => conditions.All(c => Matches(c.property.GetValue(row), c.literal)));
            if (orderBy != null)
                rows = descending ? rows.OrderByDescending(orderBy.GetValue, ValueComparer.Instance) : rows.OrderBy(orderBy.GetValue, ValueComparer.Instance);
            return rows.Skip(Math.Max(start, 1) - 1).Take(max).ToList();
        }

        private static List<Token> Tokenize(string query)
        {
            var tokens = new List<Token>();
            int at = 0;
            while (at < query.Length && !string.IsNullOrWhiteSpace(query[at..]))
            {
                var match = TokenPattern.Match(query, at);
                if (!match.Success)
                    throw ParseError($"invalid text at position {at}");
                tokens.Add(match.Groups["str"].Success
                    ? new Token(Regex.Replace(match.Groups["str"].Value, @"\\(.)", "$1"), true)
                    : new Token(match.Groups["word"].Success ? match.Groups["word"].Value : match.Groups["sym"].Value, false));
                at += match.Length;
            }
            return tokens;
        }

        private static PropertyInfo Field(Type entityType, string name) =>
            entityType.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
            ?? throw ParseError($"property '{name}' is not queryable for {entityType.Name}");

        private static int Number(Token token) =>
            !token.Quoted && int.TryParse(token.Text, out var n) ? n : throw ParseError($"'{token.Text}' is not a number");

        // strings compare case-insensitively; an email address by its Address, a reference by its Value;
        // enums by member name or API spelling ("Cost of Goods Sold" = CostofGoodsSold)
        private static bool Matches(object value, Token literal)
        {
            value = value switch
            {
                EmailAddress email => email.Address,
                ReferenceType reference => reference.Value,
                _ => value
            };
            return value switch
            {
                null => false,
                string text => text.Equals(literal.Text, StringComparison.OrdinalIgnoreCase),
                bool flag => bool.TryParse(literal.Text, out var b) && b == flag,
                Enum member => Squash(member.ToString()) == Squash(literal.Text),
                decimal or int or long => decimal.TryParse(literal.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d == Convert.ToDecimal(value),
                DateTime date => DateTime.TryParse(literal.Text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t) && t == date,
                _ => throw ParseError($"the value '{literal.Text}' cannot be compared")
            };
        }

        private static string Squash(string text) => text.Replace(" ", "").ToLowerInvariant();

        private static System.Exception ParseError(string detail) =>
            QboCompany.Fault(400, "ValidationException", "Error parsing query", "4000", "QueryParserError: " + detail);

        private sealed class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new();

            public int Compare(object x, object y) => x is string a && y is string b
                ? StringComparer.OrdinalIgnoreCase.Compare(a, b)
                : Comparer<object>.Default.Compare(x, y);
        }
    }
}

namespace Intuit.Ipp.DataService
{
    public class DataService
    {
        private readonly ServiceContext _serviceContext;

        public DataService(ServiceContext serviceContext)
        {
            _serviceContext = serviceContext;
        }

        /// <summary>Creates the entity in the company and returns it with its Id and SyncToken.</summary>
        public T Add<T>(T entity) where T : IEntity
        {
            return QboCompany.Add(_serviceContext, entity);
        }
    }
}
