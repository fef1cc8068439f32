/*
 * Creates an empty file under the FAT media directory if it is absent and sets its modification
 * time to now. If a donottouch marker file exists there, it throws InvalidOperationException
 * instead.
 */
using System;
using System.IO;

namespace OBNELIN.SPICE3.Webinterface
{
    internal class CardReset
    {
        public void Touch(string fileName)
        {
            if (File.Exists(Driver.Utils.HardwarePath("/media/fat/donottouch")))
            {
                throw new InvalidOperationException(@"Not allowed to touch '/media/fat/" + fileName + "'");
            }

            var cardDirectory = Driver.Utils.HardwarePath(@"/media/fat/" + fileName);

            if (!File.Exists(cardDirectory))
                File.Create(cardDirectory).Close();

            File.SetLastWriteTimeUtc(cardDirectory, DateTime.UtcNow);
        }
    }
}
