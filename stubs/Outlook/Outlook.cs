// Stand-in for the desktop mail client's COM objects (Microsoft.Office.Interop.Outlook), compiled
// into DTUScaling.exe since there is no COM under Mono. Only what Program.cs calls: Application
// makes mail items, and MailItem.Save stores the item in the folder Drafts of the current
// directory, one file an item. Nothing is sent.
using System;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public object CreateItem(OlItemType ItemType)
        {
            if (ItemType != OlItemType.olMailItem)
                throw new NotSupportedException("The stand-in makes mail items only.");
            return new MailItem();
        }
    }

    public class MailItem
    {
        private readonly string fileName = Guid.NewGuid() + ".eml";

        public string To { get; set; }
        public string CC { get; set; }
        public string Subject { get; set; }
        public string HTMLBody { get; set; }

        /// <summary>
        /// Saving the same item again overwrites its draft.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory("Drafts");
            File.WriteAllText(Path.Combine("Drafts", fileName),
                "To: " + To + "\r\nCC: " + CC + "\r\nSubject: " + Subject +
                "\r\nContent-Type: text/html; charset=utf-8\r\n\r\n" + HTMLBody);
        }
    }
}
