/*
 * Maps the list indexes of the new UI to shred types: the settings deletion list (simple deletion,
 * 3 overwrites, 7 overwrites) and the shredder pass list (3, 7, 35 overwrites).
 */
namespace Services
{
    public static class ShredTypes
    {
        static readonly ShredType[] SettingsList = { ShredType.SimpleDeletion, ShredType.Overwrite3, ShredType.Overwrite7 };
        static readonly ShredType[] ShredderList = { ShredType.Overwrite3, ShredType.Overwrite7, ShredType.Overwrite35 };

        public static ShredType ForSettingsIndex(int index)
        {
            return index >= 0 && index < SettingsList.Length ? SettingsList[index] : ShredType.SimpleDeletion;
        }

        public static ShredType FileDeleteTypeForSettingsIndex(int index)
        {
            return ForSettingsIndex(index);
        }

        // A type the settings list does not offer (35 passes) shows as the strongest one it has.
        public static int SettingsIndexOf(ShredType type)
        {
            if (type == ShredType.Overwrite35) return SettingsList.Length - 1;
            int i = System.Array.IndexOf(SettingsList, type);
            return i < 0 ? 0 : i;
        }

        public static ShredType ForShredderIndex(int index)
        {
            return index >= 0 && index < ShredderList.Length ? ShredderList[index] : ShredType.Overwrite3;
        }
    }
}
