/*
 * Identifies a storage folder. MegaApi replaces a folder with a null Id by the root, and
 * GetAllFolders flags the root with IsRoot.
 */
namespace EventQRSender.CloudStorage.Entities
{
    public class Folder
    {
        public Folder(string name, string id, bool isRoot = false)
        {
            Name = name;
            Id = id;
            IsRoot = isRoot;
        }

        public bool IsRoot { get; set; }
        public string Name { get; private set; }
        public string Id { get; set; }
    }
}
