/*
 * Reads and writes the extension's XML data files: per-solution task data, global settings,
 * registration and trial records, and single exported tasks. Every read and write goes through
 * XmlSerialize and XmlDeserialize, which use a serializer that knows the four block classes and
 * rethrow any failure as ApplicationException carrying only the original message. Save methods
 * first create the target directory. When the file is absent, the per-solution and global load
 * methods return without touching the model, and the registration and trial loaders return null.
 * Per-solution files live either beside the solution or folder, or in a shared application-data
 * directory keyed by a hash of the solution path.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TaskCanvas
{
    class Storage
    {
        public static void Save(Solution solution, Model model, bool outsideTaskStore)
        {
            // outsideTaskStore picks the location, so Load and SolutionSettingsExist must be
            // called with the same flag to find a file written by Save.
            string file = GetSolutionSettingsFile(solution, outsideTaskStore);

            CreateDirectoryForFile(file);

            // The model is converted to its serializable form first, and note text is cleaned on
            // that form, so the characters stripped there never reach the XML writer.
            var o = SerializableModel.ToSerializable(model);

            RemoveNonXmlCharsFromNotes(o);

            XmlSerialize(file, o);
        }

        public static void Load(Solution solution, Model model, bool outsideTaskStore)
        {
            string file = GetSolutionSettingsFile(solution, outsideTaskStore);

            if (!File.Exists(file))
            {
                return;
            }

            var o = XmlDeserialize<SerializableModel>(file);

            // The deserialized copy writes its data into the existing model instead of replacing
            // it.
            o.FromSerializable(model);
        }

        public static void ExportTask(string file, Task task)
        {
            // Writes the task alone as the root element, using the same block types as solution
            // files, so ImportTask can read it back.
            XmlSerialize(file, task);
        }

        public static Task ImportTask(string file)
        {
            return XmlDeserialize<Task>(file);
        }

        public static bool SolutionSettingsExist(Solution solution, bool outsideTaskStore)
        {
            return File.Exists(GetSolutionSettingsFile(solution, outsideTaskStore));
        }

        public static void SaveGlobalSettings(Model model)
        {
            string file = GetGlobalSettingsFile();

            CreateDirectoryForFile(file);

            XmlSerialize(file, model.GetGlobalSettings());
        }

        public static void LoadGlobalSettings(Model model)
        {
            string file = GetGlobalSettingsFile();

            if (!File.Exists(file))
            {
                return;
            }

            model.SetGlobalSettings(XmlDeserialize<GlobalSettings>(file));
        }

        public static void SaveRegistration(ProtectedRegistrationInformation info)
        {
            string file = GetRegistrationStorageFile();

            CreateDirectoryForFile(file);

            XmlSerialize(file, info);
        }

        public static ProtectedRegistrationInformation LoadRegistration()
        {
            string file = GetRegistrationStorageFile();

            if (!File.Exists(file))
            {
                return null;
            }

            return XmlDeserialize<ProtectedRegistrationInformation>(file);
        }

        public static void SaveTrial(TrialInfoSerializable info)
        {
            string file = GetTrialStorageFile();

            CreateDirectoryForFile(file);

            XmlSerialize(file, info);
        }

        public static TrialInfoSerializable LoadTrial()
        {
            string file = GetTrialStorageFile();

            if (!File.Exists(file))
            {
                return null;
            }

            return XmlDeserialize<TrialInfoSerializable>(file);
        }

        static private void CreateDirectoryForFile(string file)
        {
            // Path.GetDirectoryName gives the folder part of the target path;
            // Directory.CreateDirectory also builds any missing parent folders.
            string directory = Path.GetDirectoryName(file);

            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        static private void XmlSerialize<T>(string file, T o)
        {
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                using (XmlWriter writer = XmlWriter.Create(file, settings))
                {
                    CreateSerializer<T>().Serialize(writer, o);
                }
            }
            catch (Exception e)
            {
                // Callers see ApplicationException whatever failed, whether the path, the file or
                // the serializer; the original exception type is not kept.
                throw new ApplicationException(e.Message);
            }
        }

        static private T XmlDeserialize<T>(string file)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(file))
                {
                    return (T)CreateSerializer<T>().Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.Message);
            }
        }

        static private XmlSerializer CreateSerializer<T>()
        {
            // Naming the concrete block classes as extra types lets the serializer write and read
            // back block instances held through ICodeBlock-typed members.
            Type[] extraTypes =
            {
                typeof(MethodBlock),
                typeof(SelectionBlock),
                typeof(FileBlock),
                typeof(NoteBlock)
            };

            return new XmlSerializer(typeof(T), extraTypes);
        }

        static private string GetSolutionSettingsFile(Solution solution, bool outsideTaskStore)
        {
            // Outside the task store, the file name is built from the solution or folder name plus
            // a hash of its full path, so two solutions with the same name in different folders
            // get separate files in one shared directory.
            if (outsideTaskStore)
            {
                string fileName;
                if (solution.IsFolderOpen())
                {
                    fileName = GenerateOutsideSolutionSettingsFileName(solution.GetSolutionDirectory(), new DirectoryInfo(solution.GetSolutionDirectory()).Name, "TaskCanvasOF");
                }
                else
                {
                    // For example, C:\Src\App.sln gives "App <hash>.TaskCanvasSL", where the hash
                    // is taken over "C:\SRC\APP.SLN"; an open folder uses its directory name and
                    // path instead.
                    fileName = GenerateOutsideSolutionSettingsFileName(solution.GetSolutionFile(), Path.GetFileNameWithoutExtension(solution.GetSolutionFile()), "TaskCanvasSL");
                }

                string path = GetOutsideTaskStoreDirectory();
                return Path.Combine(path, fileName);
            }

            if (solution.IsFolderOpen())
            {
                // An open folder has no solution file, so its file gets a fixed name inside the
                // folder itself.
                return Path.Combine(solution.GetSolutionDirectory(), "TaskCanvas.TaskCanvasOF");
            }

            // A solution C:\Src\App.sln maps to C:\Src\App.TaskCanvasSL next to it.
            return Path.ChangeExtension(solution.GetSolutionFile(), "TaskCanvasSL");
        }

        static private string GenerateOutsideSolutionSettingsFileName(string originalPath, string fileNamePrefix, string extension)
        {
            // Upper-casing before hashing makes paths that differ only in letter case map to the
            // same file name.
            return fileNamePrefix + " " + StringHash.HashHex(originalPath.ToUpperInvariant()) + "." + extension;
        }

        static private string GetGlobalSettingsFile()
        {
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(directory, "Taldabex Studio\\Task Canvas\\1.0\\settings.TaskCanvasGS");
        }

        static private string GetRegistrationStorageFile()
        {
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(directory, "Taldabex Studio\\Task Canvas\\1.0\\registration.xml");
        }

        static private string GetTrialStorageFile()
        {
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(directory, "Taldabex Studio\\Task Canvas\\1.0\\layout.TaskCanvasLD");
        }

        static private string GetOutsideTaskStoreDirectory()
        {
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(directory, "Taldabex Studio\\Task Canvas\\1.0\\SolutionTaskInformation");
        }

        static private void RemoveNonXmlCharsFromNotes(SerializableModel model)
        {
            // Deserialization fails when a task had a note with a character that was later made invalid in XML
            foreach (Task t in model.tasks.tasks)
            {
                if (t.blocks != null)
                {
                    foreach (var b in t.blocks)
                    {
                        NoteBlock n = b as NoteBlock;
                        if (n != null)
                        {
                            n.note = RemoveNonXmlChars(n.note);
                        }
                    }
                }
            }
        }

        static private string RemoveNonXmlChars(string s)
        {
            if (s == null)
            {
                return null;
            }

            var output = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (System.Xml.XmlConvert.IsXmlChar(c))
                {
                    output.Append(c);
                }
                else if (i + 1 < s.Length && System.Xml.XmlConvert.IsXmlSurrogatePair(s[i + 1], c))
                {
                    output.Append(c);
                    output.Append(s[i + 1]);
                    i++;
                }
            }

            return output.ToString();
        }
    }
}
