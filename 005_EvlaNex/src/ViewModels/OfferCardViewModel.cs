/*
 * Reuses the offer popup view model unchanged for the card view, so the card reads the same static
 * offer state and behaves the same.
 */
using CommandLine;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Services;
using Services.Localization;
using Services.Utils;

namespace EvlaNex.ViewModels
{
    // Offer card, same content as the offer popup.
    public class OfferCardViewModel : OfferPopupViewModel
    {
        public OfferCardViewModel(IEventAggregator eventAggregator) : base(eventAggregator)
        {
        }
    }
}
