/*
 * Loads and saves an assignment's progress as a JSON file using DataContractJsonSerializer. Read
 * refuses anything that does not match the plan's shape, and Write swaps in a fully written
 * temporary file in place of the old one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using WindowCapture.Models;

namespace WindowCapture.App {
    public static class AssignmentStore {
        /// <summary>
        /// A missing file gives null, not an error. Files over 256 KB are refused before parsing. A
        /// non-null result from Plan.Validate counts as corruption. Current may equal Steps.Count,
        /// meaning every step has been passed. Marks needs exactly one entry per step, each
        /// "pending", "done" or "skipped". Any failed check throws IOException.
        /// </summary>
        public static AssignmentProgress Read(string path) { if (!File.Exists(path)) return null; if (new FileInfo(path).Length > 256 * 1024) throw new IOException("Сохранённый план слишком велик."); AssignmentProgress p; using (var fs = File.OpenRead(path)) p = (AssignmentProgress)new DataContractJsonSerializer(typeof(AssignmentProgress)).ReadObject(fs); if (p == null || p.Plan == null || p.Plan.Validate() != null || p.Current < 0 || p.Current > p.Plan.Steps.Count || p.Marks == null || p.Marks.Count != p.Plan.Steps.Count || p.Marks.Exists(x => x != "pending" && x != "done" && x != "skipped")) throw new IOException("Сохранённый план повреждён. Исходный файл не изменён."); return p; }
        public static void Write(string path, AssignmentProgress progress) {
            // The folder must exist before the temporary file can be created in it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary name sits beside the target with a random suffix, so File.Replace and
            // File.Move act within one directory, and CreateNew never clashes with a leftover
            // file.
            string tmp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try {
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write)) new DataContractJsonSerializer(typeof(AssignmentProgress)).WriteObject(fs, progress);
                // Replacing keeps the previous contents as a .bak file. Move is used only for a
                // first save.
                if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
            } finally {
                // If serialization or the swap throws, the partial temporary file is removed.
                // After success it no longer exists.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
