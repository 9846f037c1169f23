/*
 * Decides whether a string may serve as a file name for CreateFileValidator.
 */
using System.IO;

namespace Ivr.ServiceModel.Validators
{
    public static class FileValidatorHelper 
    {
        public static bool ValidFileName(string fileName)
        {
            if (fileName == null)
            {
                return false;
            }
            // check file name has any blanks
            if ((fileName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1) || fileName.Contains(" "))
            {
                return false;
            }
            return true;
        }
    }                            
}
