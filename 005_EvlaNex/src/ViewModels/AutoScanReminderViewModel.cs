/*
 * Auto-scan reminder that adds nothing to ReminderViewModel; its constructor only passes its three
 * services to the base.
 */
using Services;
using Services.Definitions;
using Services.Interfaces;

namespace EvlaNex.ViewModels
{
    class AutoScanReminderViewModel : ReminderViewModel
    {
        public AutoScanReminderViewModel(IReminderService reminderService, ILog logger,
            IPopupSourceService popupSourceService)
            : base(reminderService, logger, popupSourceService)
        {

        }
    }
}
