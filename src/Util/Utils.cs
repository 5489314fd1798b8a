using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace JALMENIA.ApplicationStandard.Util
{
    public static class Utils<T>
    {
        /// <summary>
        /// Compares with element.Equals, so a null element in the array throws
        /// NullReferenceException, as does a null array.
        /// </summary>
        public static bool FindArray(T[] array, T argument)
        {
            foreach (T element in array)
            {
                if (element.Equals(argument))
                {
                    return true;
                }
            }
            return false;
        }

        public static T[] ToArray(System.Collections.Generic.IList<T> list)
        {
            // Copies in list order; an empty list gives an empty array.
            T[] array = new T[list.Count];
            for (int i = 0; list.Count > i; i++)
            {
                array[i] = list[i];
            }
            return array;
        }

    }
    
    public class Utils
    {
        /// <summary>
        /// Metodo para generar passwords aleatorios
        /// </summary>
        /// <param name="size">Tamaño del password</param>
        /// <returns>System.String, Password generado</returns>
        public static string GenerateRandomPassword(int size)
        {
            string characters = "sdJ79FOY22o8w6kr13turxa8rgbpkZTVV3ZFI31";

            string newPassword = "";
            // Draws from a cryptographic random source; a size of zero or less returns an empty
            // string.
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] randomBytes = new byte[4];
                while (newPassword.Length < size)
                {
                    rng.GetBytes(randomBytes);
                    int index = (int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)(characters.Length - 1));
                    // Characters that appear more than once in the pool come out more often.
                    newPassword += characters.Substring(index, 1);
                }
            }

            return newPassword;
        }

        /// <summary>
        /// Metodo para convertir bytes a megabytes
        /// </summary>
        /// <param name="bytes">Bytes a convertir</param>
        /// <returns>System.String, numero con formato de cantidad de megas</returns>
        public static string ConvertToMByte(string bytes)
        {
            double converted;
            // Parsed with the current culture, so "1.5" and "1,5" read differently across
            // cultures; unparsable text returns an empty string.
            if (double.TryParse(bytes, out converted))
            {
                converted = converted / 1024;
                // Divided by 1024 twice: "1048576" gives "1.00 Mb" and "1572864" gives "1.50 Mb".
                converted = converted / 1024;
                return converted.ToString("#,###,##0.00") + " Mb";
            }

            return "";
        }

        /// <summary>
        /// Metodo para comprobar si se cuenta con privilegios de escritura en un directorio
        /// </summary>
        /// <param name="directoryPath">Ruta del directorio</param>
        /// <returns>Si el directorio tiene permisos de escritura devuelve True, caso contrario devuelve False</returns>
        public static bool CheckWritePermissionOnDirectory(string directoryPath) 
        {
            StreamWriter sw = null; 
            // The name comes from the path's hash code, so repeated checks on one directory in one
            // process reuse and overwrite the same file.
            string sFilePathName = Path.Combine(directoryPath, directoryPath.GetHashCode() + ".tmp"); 
            
            try 
            { 
                sw = new StreamWriter(sFilePathName, false); 
                sw.Write("."); 
            } 
            catch 
            { 
                // Any failure counts as no permission, including a missing directory or an invalid
                // path.
                return false; //error trying to write in file 
            } 
            finally 
            { 
                if(sw != null) 
                    sw.Close(); 
            } 
            try 
            { 
                // A failed delete also returns false even though the write succeeded, and may
                // leave the probe file behind.
                File.Delete(sFilePathName); 
            } 
            catch 
            { 
                return false; //error trying to delete the file 
            } 
            return true; //all OK 
        }

        public static string GetCultureName()
        {
            string cultura = Thread.CurrentThread.CurrentCulture.Name;
            // Keeps only the language part: "es-MX" gives "es" and "zh-Hans-CN" gives "zh"; a name
            // without a dash comes back unchanged.
            if (cultura.IndexOf("-") > 0)
                return cultura.Substring(0, cultura.IndexOf("-"));
            else
                return cultura;
        }
    }
}
