/*
 * Holds the four text values of one home navigation entry for data binding. Each setter goes
 * through SetProperty, which stores the value in its backing field and raises a change
 * notification for bound views.
 */
namespace FennoLin.ViewModels
{
    using Prism.Mvvm;

    public class HomeNavigationItemViewModel : BindableBase
    {
        public string HeaderText
        {
            get { return this._headerText; }
            set { this.SetProperty(ref this._headerText, value); }
        }

        public string TextLineOne
        {
            get { return this._textLineOne; }
            set { this.SetProperty(ref this._textLineOne, value); }
        }

        public string TextLineTwo
        {
            get { return this._textLineTwo; }
            set { this.SetProperty(ref this._textLineTwo, value); }
        }

        public string TextLineThree
        {
            get { return this._textLineThree; }
            set { this.SetProperty(ref this._textLineThree, value); }
        }

        /// <summary>
        /// Backing fields, written only through SetProperty in the setters above.
        /// </summary>
        private string _headerText;
        private string _textLineOne;
        private string _textLineTwo;
        private string _textLineThree;
    }
}
