/*
 * The one-off notice that quarantined files were put back because the definitions no longer call
 * them spyware. Add counts restored files; the count waits under the product's registry key until
 * the notice has been shown.
 */
using Services.Settings;

namespace Services.Antispyware
{
    public static class RestoreNotice
    {
        const string ValueName = "RestoredSinceNotice";

        /// <summary>Files restored since the notice was last shown.</summary>
        public static int Pending()
        {
            return ProductKey.ToInt(ProductKey.Read(ValueName), 0);
        }

        public static void Add(int restored)
        {
            if (restored <= 0) return;
            ProductKey.Write(ValueName, (Pending() + restored).ToString());
        }

        public static void MarkShown()
        {
            ProductKey.Delete(ValueName);
        }
    }
}
