using System.Text;
using System.Text.RegularExpressions;
using OpenMcdf;

namespace TorleTor.OpenRevitOleStorage.StructuredStorage
{
    /// <summary>
    ///     Reads a Revit project as the OLE compound file that it is.
    /// </summary>
    public class StructuredStorageUtils
    {
        /// <summary>
        ///     The four-digit Revit year named in the BasicFileInfo stream, such as "2019";
        ///     null when the file can't be read or names no year.
        /// </summary>
        public static string GetRevitBuidVersion(string filePath)
        {
            try
            {
                using (RootStorage root = RootStorage.OpenRead(filePath))
                using (CfbStream stream = root.OpenStream("BasicFileInfo"))
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // The text is UTF-16, e.g. "Format: 2019" or "Autodesk Revit 2016 (Build: ...)".
                    Match match = Regex.Match(Encoding.Unicode.GetString(data), @"(?:Format: |Autodesk Revit[A-Za-z ]* )(\d{4})");
                    return match.Success ? match.Groups[1].Value : null;
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
