/*
 * Off dims the content to 55% opacity, and On is always its inverse; OffText and Notice are plain
 * text set by the caller.
 */
namespace FennoLin.ViewModels.NewUi.Live
{
    // Content for one navigation key.
    public class ScreenHolder
    {
        public object Screen { get; set; }
        public string Key { get; set; }
        public bool Off { get; set; }
        public bool On { get { return !Off; } }
        public double ContentOpacity { get { return Off ? 0.55 : 1.0; } }
        public string OffText { get; set; }
        public string Notice { get; set; }
    }
}
