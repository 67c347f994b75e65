/*
 * Maps a file-shredding result status to the text shown beside the file. Success maps to an empty
 * string, and NotFound, InUse and Error map to localized resource messages.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using Services.Models.FileShred;
using FennoLin.Resources;

namespace FennoLin.Converters
{
    public class FileShredInfoErrorTextConverter : IValueConverter
    {
        /// <summary>
        /// Keys are the enum member names produced by ToString. The resource strings are read once
        /// when the type initializes, so a later UI culture change does not update them.
        /// </summary>
        private static Dictionary<string, string> ReasonsMap = new Dictionary<string, string>()
        {
            {FileShredStatus.Success.ToString(), string.Empty},
            {FileShredStatus.FileNotFound.ToString(), Resources.Resources.FileNotFoundText },
            {FileShredStatus.InUse.ToString(), Resources.Resources.FileInUseText },
            {FileShredStatus.Error.ToString(), Resources.Resources.ErrorText },
        };
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value throws NullReferenceException. A status with no entry throws
            // KeyNotFoundException.
            return ReasonsMap[value.ToString()];
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
