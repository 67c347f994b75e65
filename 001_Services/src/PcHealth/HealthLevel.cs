/* How one health reading is judged. Good, Warn and Bad colour the hardware cards; Healthy, NeedsCare, Outdated and Unknown judge the quiet health signals; None shows no pill. */
namespace Services.PcHealth
{
    public enum HealthLevel
    {
        None,
        Good,
        Warn,
        Bad,
        Healthy,
        NeedsCare,
        Outdated,
        Unknown
    }
}
