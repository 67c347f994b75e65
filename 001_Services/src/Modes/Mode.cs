/* The performance modes. Off is the state with no mode on; None is "no mode" where a mode is asked for (an unknown key, a tick that turned nothing on). */
namespace Services.Modes
{
    public enum Mode
    {
        None,
        Off,
        Game,
        Focus,
        Battery,
        Coder,
        OfficeWork,
        Streamer,
        Gamer,
        SilentGame
    }
}
