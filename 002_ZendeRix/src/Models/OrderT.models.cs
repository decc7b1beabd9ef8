using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace ZendeRix.Models
{
    namespace SalesModel
    {
        public partial class OrderT
        {
            /// <summary>The files attached to the document (kept in its moredetails).</summary>
            public ObservableCollection<AttachmentFiles> Files { get; set; } = new();

            /// <summary>Where the attachments are kept: one folder per document number, and a pending folder before saving.</summary>
            private static string AttachmentRoot => Path.Combine(AppContext.BaseDirectory, "attachments", "purchase");
            private static string PendingFolder => Path.Combine(AttachmentRoot, "_pending");

            /// <summary>Copies <paramref name="filePath"/> to the pending folder and lists it; a missing file is ignored.</summary>
            public void AddFiles(string filePath, string userId)
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
                Directory.CreateDirectory(PendingFolder);
                string name = Path.GetFileName(filePath);
                string target = Path.Combine(PendingFolder, Guid.NewGuid().ToString("N") + "_" + name);
                File.Copy(filePath, target, true);
                Files.Add(new AttachmentFiles { FileName = name, FilePath = target, UserId = userId ?? "", IsPending = true });
                OnPropertyChanged(nameof(Files));
            }

            /// <summary>Moves the pending attachments into the folder of document <paramref name="docNo"/>.</summary>
            public void MoveFiles(string docNo)
            {
                if (string.IsNullOrWhiteSpace(docNo)) return;
                string folder = Path.Combine(AttachmentRoot, string.Concat(docNo.Split(Path.GetInvalidFileNameChars())));
                foreach (var f in Files.Where(x => x.IsPending).ToList())
                {
                    if (!File.Exists(f.FilePath)) continue;
                    Directory.CreateDirectory(folder);
                    string target = Path.Combine(folder, Path.GetFileName(f.FilePath));
                    File.Move(f.FilePath, target, true);
                    f.FilePath = target;
                    f.IsPending = false;
                }
                OnPropertyChanged(nameof(Files));
            }

            /// <summary>Takes the file off the document; a pending copy is deleted (a saved one stays until the document is saved again).</summary>
            public void RemoveFiles(AttachmentFiles file)
            {
                if (file == null) return;
                Files.Remove(file);
                if (file.IsPending && File.Exists(file.FilePath))
                {
                    try { File.Delete(file.FilePath); } catch (IOException) { }
                }
                OnPropertyChanged(nameof(Files));
            }
        }
    }
}
