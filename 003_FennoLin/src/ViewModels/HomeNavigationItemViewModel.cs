/*
 * Holds the header and three lines of text for a home-screen tile. Each setter goes through
 * SetProperty, which raises change notification only when the value actually differs. Reassigning
 * a tile's text therefore updates the bound view.
 */
using Prism.Mvvm;

namespace FennoLin.ViewModels
{
    public class HomeNavigationItemViewModel: BindableBase
    {
        private string _headerText;

        public string HeaderText
        {
            get { return this._headerText; }
            set { this.SetProperty(ref this._headerText, value); }
        }

        private string _textLineOne;

        public string TextLineOne
        {
            get { return this._textLineOne; }
            set { this.SetProperty(ref this._textLineOne, value); }
        }

        private string _textLineTwo;

        public string TextLineTwo
        {
            get { return this._textLineTwo; }
            set { this.SetProperty(ref this._textLineTwo, value); }
        }

        /// <summary>
        /// The three text lines are independent. A null value is stored and notified like any
        /// other.
        /// </summary>
        private string _textLineThree;

        public string TextLineThree
        {
            get { return this._textLineThree; }
            set { this.SetProperty(ref this._textLineThree, value); }
        }

     
    }
}
