/*
 * Adds a warning on the admin system warnings page when the plugin reports a licence message. When
 * that message is null or empty, no warning is added.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.QuickBooksOnline;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    #region Fields

    private readonly TestDataPlugin _plugin;

    #endregion

    #region Ctor

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    #endregion

    #region Methods

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _plugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
            return;

        // DontEncode puts the message text in without HTML encoding, and the plugin's system name
        // is put in front of it.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + ": " + message,
            DontEncode = true
        });
    }

    #endregion
}
