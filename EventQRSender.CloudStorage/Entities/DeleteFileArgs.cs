/*
 * Pairs a file name with a folder id for a deletion. Both values are fixed at construction.
 */
namespace EventQRSender.CloudStorage.Entities
{
    public class DeleteFileArgs
    {
        public DeleteFileArgs(string fileName, string folderId)
        {
            FileName = fileName;
            FolderId = folderId;
        }

        public string FileName { get; private set; }
        public string FolderId { get; private set; }
    }
}
