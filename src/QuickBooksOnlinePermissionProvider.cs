using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

/// <summary>Permissions checked by the order widgets (the same the controller actions require).</summary>
public static class QuickBooksOnlinePermissionProvider
{
    public const string SettingsPermissionRecord = StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE;
    public const string ReadPermissionRecord = StandardPermission.Orders.ORDERS_VIEW;
    public const string LogViewPermissionRecord = StandardPermission.Configuration.MANAGE_SETTINGS;
}
