using System;
using System.IO;

namespace Tropa {
    /// <summary>
    /// A browser Tropa knows: its policy key under HKCU (null when it ignores the policy) and where
    /// its executable lies below one of the install roots.
    /// </summary>
    class Browser {
        public readonly string Name, Key, ExecutableName;
        readonly string relativeExePath;

        public Browser(string name, string policyKey, string relativeExePath) {
            Name = name;
            Key = policyKey;
            this.relativeExePath = relativeExePath;
            // Split on the backslash by hand: Path.GetFileName doesn't under Mono.
            ExecutableName = relativeExePath.Substring(relativeExePath.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// Full path of the executable, or null when the browser isn't installed. Looked up on
        /// every read, so an install shows at the next refresh.
        /// </summary>
        public string Path {
            get {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                foreach (string root in new[] {
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                        local, System.IO.Path.Combine(local, "Programs") }) {
                    // A root the system doesn't have comes back empty, and would make the path
                    // relative to the working folder.
                    if (root.Length == 0) continue;
                    string p = System.IO.Path.Combine(root, relativeExePath);
                    if (File.Exists(p)) return p;
                }
                return null;
            }
        }
    }
}
