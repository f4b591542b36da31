/*
 * Registers every concrete subclass of AbstractInstruction found in assemblies into the shared
 * SerializationExtensions.KnownTypes list, which the XML serializers read. The constructor scans
 * all assemblies already loaded in the current AppDomain, while LoadFromPath and LoadFromFile add
 * DLLs from disk. Each assembly is scanned once per manager, tracked by its simple name. Errors
 * are reported through the LoggedClass notify methods instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.Server
{
    public class AssemblyManager : LoggedClass
    {
        /// <summary>
        /// Holds the simple names of assemblies this instance has already scanned. Because it is
        /// per instance, a new manager scans everything again.
        /// </summary>
        List<string> assemblies = new List<string>();
        public AssemblyManager()
        {            
                // This is always true here, because the list was just created.
                if (assemblies.Count == 0)
                    System.AppDomain.CurrentDomain.GetAssemblies().ToList().ForEach(i =>
                    {
                        LoadFromAssembly(i);
                    });
        }

        void LoadFromList(List<Type> types)
        {
            foreach (Type type in types)
            {
                try
                {
                    // Abstract types are skipped, and the Contains check keeps KnownTypes free of
                    // duplicates.
                    if (type.IsAbstract)
                        continue;
                    if (type.IsSubclassOf(typeof(AbstractInstruction)) && !SerializationExtensions.KnownTypes.Contains(type))
                        SerializationExtensions.KnownTypes.Add(type);
                }
                catch (Exception ex)
                {
                    // A failure on one type is logged and the loop goes on to the next.
                    LogEntry log = new LogEntry("LoadFromAssembly", ex.Message, ULSTraceLevel.High);
                    NotifyGeneric(log);
                }
            }
        }
        public void LoadFromFile(FileInfo file)
        {
            Assembly asm = null;
            // The check uses the file name, while LoadFromAssembly records the assembly name. A
            // DLL whose file name differs from its assembly name passes this check on every call.
            string name = Path.GetFileNameWithoutExtension(file.Name);
            if (!assemblies.Contains(name))
                try
                {
                    NotifyVerbose("Loading assembly {0}", file.FullName);
                    InstructionBatch loader = new InstructionBatch();
                loader.NotifyEvent += NotifyGeneric ;
                    asm = loader.Load(file.FullName);
                    LoadFromAssembly(asm);
                loader.NotifyEvent -= NotifyGeneric;
            }
            catch (Exception ex)
                {
                    NotifyException(ex);
                }
            else NotifyVerbose("{0} already loaded", name);
        }

        public void LoadFromPath(DirectoryInfo dir)
        {
            // A path that points to a file is replaced by its folder, so "lib/a.dll" scans "lib".
            if (File.Exists(dir.FullName))
                dir = new DirectoryInfo(Path.GetDirectoryName(dir.FullName));
            if (!Directory.Exists(dir.FullName))
            {
                return;
            }
            // Only *.dll files directly in the folder are loaded; subfolders are not searched.
            dir.GetFiles("*.dll").ToList().ForEach(i =>
            {
                LoadFromFile(i);
            });
        }

        public void LoadFromAssembly(Assembly assembly)
        {
            try
            {
                string name = assembly.FullName;
                if (name.Contains(','))
                    name = name.Split(new char[] { ',' }).First().Trim();
                if (!assemblies.Contains(name))
                {
                    // The name is recorded before scanning, so an assembly whose scan throws is
                    // not tried again by this instance.
                    assemblies.Add(name);
                    InstructionBatch loader = new InstructionBatch();
                    loader.NotifyEvent += NotifyGeneric;
                    List<Type> types = loader.GetInstructions(assembly, true).ToList();
                    LoadFromList(types);
                    loader.NotifyEvent -= NotifyGeneric;
                }                
            }
            catch (Exception ex)
            {
                NotifyException(ex);
            }
        }
    }
}
