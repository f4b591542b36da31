/*
 * Provides a base for runnable instructions. The stop flag, the text response and the result table
 * raise PropertyChanged when set. Execute calls the subclass's Run, under a swapped application
 * config when CustomAppConfig is set, and ExecutWithAssemblyResolve also hooks
 * AppDomain.AssemblyResolve so that dependencies are found beside the instruction's assembly or in
 * its modules folder. Reflection helpers scan assemblies for instruction types and for GUI types
 * carrying GUIAttrib, filling either a map they return or the shared static AvailableGUIs that
 * GetGuis() reads. The remaining helpers move data between CSV files, DataTables, lists of
 * dictionaries and JSON, and log the configuration through the Notify calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using LumenWorks.Framework.IO.Csv;
using solreDor.Instructions.DTO;
using System.Web.Script.Serialization;
using System.Data;

namespace solreDor.Instructions
{
    /// <summary>
    /// Subclasses supply Run. The public properties here are marked XmlIgnore, so XML serialization
    /// carries settings through public fields such as CustomAppConfig and Tags.
    /// </summary>
    public abstract class AbstractInstruction : LoggedClass, INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as an empty string rather than null, so AppendLog's += and Result's fallback
        /// return text from the first call.
        /// </summary>
        private string _Response = string.Empty;

        /// <summary>
        /// This flag is only read in this class, through IsNextUrl and the alias members further
        /// down, so the request to stop comes from whoever holds the instance.
        /// </summary>
        [XmlIgnore]
        public bool StopPending
        {
            get { return _StopPending; }
            set
            {
                _StopPending = value;
                // The value is stored before the event is raised, so handlers that read
                // StopPending see the new value. The event is raised even when the value is
                // unchanged.
                OnPropertyChanged("StopPending");
            }
        }

        [XmlIgnore]
        public string Response
        {
            get { return _Response; }
            set
            {
                _Response = value;
                OnPropertyChanged("Response");
            }
        }

        /// <summary>
        /// Report, Completed and the Result setter all write through this setter, so each of them
        /// raises a "ResultTable" change.
        /// </summary>
        [XmlIgnore]
        public DataTable ResultTable
        {
            get { return _ResultTable; }
            set
            {
                _ResultTable = value;
                OnPropertyChanged("ResultTable");
            }
        }

        #region Public Fields
        /// <summary>
        /// When not empty, Execute logs this path and runs Run inside a RemoteAppConfig.Change
        /// scope for it.
        /// </summary>
        public string CustomAppConfig = string.Empty;
        /// <summary>
        /// Static, so one dictionary is shared by every instance. It maps an instruction type to
        /// its GUI types, ProcessGui is its only writer here, and GetGuis() reads it.
        /// </summary>
        [XmlIgnore]
        [DontCopyAttribute]
        public static Dictionary<Type, List<Type>> AvailableGUIs = new Dictionary<Type, List<Type>>();
        /// <summary>
        /// Defaults to a single tag, "Core".
        /// </summary>
        public string[] Tags = new[] { "Core" };
        /// <summary>
        /// ExecutWithAssemblyResolve sets this to the folder of the concrete type's assembly. While
        /// it is still empty, the candidate paths built from it in dom_AssemblyResolve start with a
        /// backslash.
        /// </summary>
        [XmlIgnore]
        public string ProbePath = string.Empty;

        #endregion Public Fields

        #region Public Methods and Operators

        /// <summary>
        /// Within this class, Run is called only from Execute.
        /// </summary>
        public abstract void Run();
        public virtual string Serialize()
        {
            return SerializationExtensions.Serialize(this);
        }

        /// <summary>
        /// The true argument makes the first CSV record the header. Each later record becomes a
        /// row, with every value stored as a string in the column named after its header. Duplicate
        /// header names make DefineDataTable's Columns.Add throw.
        /// </summary>
        public System.Data.DataTable GetTableFromCSVFile(string fileName)
        {
            using (var csv = new CsvReader(new StreamReader(fileName), true))
            {
                // The field count is read once from the header, and every record is then copied by
                // index up to that count.
                int fieldCount = csv.FieldCount;
                string[] columnHeaders = csv.GetFieldHeaders();
                var dt = DefineDataTable(columnHeaders);
                while (csv.ReadNextRecord())
                {
                    var row = dt.NewRow();
                    for (int i = 0; i < fieldCount; i++)
                    {
                        string columnName = columnHeaders[i];
                        string value = csv[i];
                        row[columnName] = value;
                    }
                    dt.Rows.Add(row);
                }
                return dt;
            }
        }

        public string ToJson(object obj)
        {
            // JavaScriptSerializer throws when output exceeds MaxJsonLength, so the limit is
            // raised to int.MaxValue to let large tables and object graphs serialize.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(obj);
        }

        /// <summary>
        /// Builds an empty table named "row" whose columns default to string type and are mapped as
        /// attributes. Written as XML, each row becomes a "row" element with one attribute per
        /// column.
        /// </summary>
        public System.Data.DataTable DefineDataTable(string[] headers)
        {
            var table = new System.Data.DataTable("row");
            table.RemotingFormat = SerializationFormat.Xml;
            foreach (var head in headers)
            {
                var col = new System.Data.DataColumn(head);
                col.ColumnMapping = MappingType.Attribute;
                table.Columns.Add(col);
            }
            table.AcceptChanges();
            return table;
        }

        public event InspectHandler OnInspect;

        /// <summary>
        /// Raises OnInspect only when a handler is attached; with none, the call does nothing.
        /// </summary>
        public void Inspect(object prop, InspectArgs args)
        {
            if (this.OnInspect != null)
            {
                this.OnInspect(prop, args);
            }
        }
        /// <summary>
        /// Allocates InspectArgs only when a handler is attached, and sets only its Message.
        /// </summary>
        public void Inspect(object prop, string message)
        {
            if (this.OnInspect != null)
            {
                var args = new InspectArgs();
                args.Message = message;
                this.OnInspect(prop, args);
            }
        }
        /// <summary>
        /// Hooks the resolver before running and removes it in finally, so the handler does not
        /// stay on the process-wide AssemblyResolve event after Execute returns or throws.
        /// </summary>
        public void ExecutWithAssemblyResolve()
        {
            var dom = AppDomain.CurrentDomain;
            dom.AssemblyResolve += this.dom_AssemblyResolve;
            // Uses the assembly of the runtime subclass, not this base class. When Location names
            // an existing file, its directory becomes the probe folder; otherwise the Location
            // string itself is kept.
            string probe = this.GetType().Assembly.Location;
            if (File.Exists(probe)) probe = Path.GetDirectoryName(probe);
            ProbePath = probe;
            try
            {
                Execute();
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                dom.AssemblyResolve -= this.dom_AssemblyResolve;
            }
        }

        /// <summary>
        /// Takes one of two paths: a plain Run, or Run inside the scope returned by
        /// RemoteAppConfig.Change. The using disposes that scope when Run ends, whether it returns
        /// or throws.
        /// </summary>
        public void Execute()
        {
            try
            {
                if (string.IsNullOrEmpty(CustomAppConfig))
                {
                    Run();
                }
                else
                {
                    NotifyVerbose("Configuration File: {0}", CustomAppConfig);

                    using (RemoteAppConfig.Change(CustomAppConfig))
                    {
                        Run();
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Looks up the exact runtime type in the shared static map, so entries appear only after
        /// ProcessGui has registered GUIs for it. The list returned is the one stored in the map. A
        /// type with no entry gets a new empty list.
        /// </summary>
        public List<Type> GetGuis()
        {
            if (AvailableGUIs.ContainsKey(this.GetType()))
            {
                return AvailableGUIs[this.GetType()];
            }
            return new List<Type>();
        }

        /// <summary>
        /// Returns an empty list by default; subclasses may override it to offer example instances.
        /// </summary>
        public virtual List<AbstractInstruction> GetSamples()
        {
            return new List<AbstractInstruction>();
        }

        /// <summary>
        /// First looks for an already loaded assembly with exactly the requested full name. Failing
        /// that, it tries a DLL in a fixed folder, named by the text before the first comma,
        /// trimmed. It returns null when neither is found, and the runtime treats null as a failed
        /// resolution.
        /// </summary>
        protected Assembly dom_AssemblyResolveNew(object sender, ResolveEventArgs args)
        {
            var assemblyName = args.Name;

            var list = AppDomain.CurrentDomain.GetAssemblies().ToList();
            var alreadyLoaded = list.FirstOrDefault(i => i.FullName == assemblyName);
            if (alreadyLoaded == null)
            {
                string attemptToLoad = string.Format(@"c:\logs\dlls\{0}.dll",
                    assemblyName.Split(new[] { ',' }).First().Trim());
                if (File.Exists(attemptToLoad))
                {
                    alreadyLoaded = Assembly.LoadFrom(attemptToLoad);
                }
            }

            return alreadyLoaded;
        }

        /// <summary>
        /// Resolution handler hooked by ExecutWithAssemblyResolve, Load and
        /// LoadAllTypesFromAssembly. An already loaded assembly must match the full display name
        /// exactly, including version, culture and public key token. Otherwise it probes files
        /// under ProbePath and returns the last one loaded, or null when no candidate exists.
        /// </summary>
        public Assembly dom_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var assemblyName = args.Name;

            var list = AppDomain.CurrentDomain.GetAssemblies().ToList();
            var alreadyLoaded = list.FirstOrDefault(i => i.FullName == assemblyName);
            if (alreadyLoaded == null)
            {
                // Keeps only the simple name before the first comma. A name without a comma is
                // used whole.
                if (assemblyName.Contains(","))
                {
                    assemblyName = assemblyName.Split(new[] { ',' }).First();
                }
                // Builds two candidates joined by '|' and then split: ProbePath\Name.dll, then
                // ProbePath\modules\Name.dll. TrimEnd keeps a ProbePath that ends in a backslash
                // from doubling the separator.
                string attemptToLoad = string.Format(@"{0}\{1}.dll|{0}\modules\{1}.dll", ProbePath.TrimEnd('\\'),
                    assemblyName);

                // The loop does not stop at a hit. When both files exist, both are loaded and the
                // modules copy, loaded second, is the one returned.
                foreach (var attempt in attemptToLoad.Split('|'))
                {
                    if (File.Exists(attempt))
                    {
                        NotifyVerbose("Loading: {0}", attempt);
                        alreadyLoaded = Assembly.LoadFrom(attempt);
                    }
                    else
                    {
                        NotifyVerbose("{0} doesn't exist", attempt);
                    }
                }
            }

            return alreadyLoaded;
        }

        /// <summary>
        /// For an existing file, the assembly's full name is read through a reflection-only load
        /// and the assembly is then loaded by that name into the normal context. A failure there is
        /// logged and falls through to LoadFrom with the resolver hooked, and any LoadFrom
        /// exception propagates.
        /// </summary>
        public Assembly Load(string name)
        {
            if (File.Exists(name))
            {
                // This call sits outside the try, so a file that is not a valid assembly throws
                // straight out of Load.
                string fullname = System.Reflection.Assembly.ReflectionOnlyLoadFrom(name).FullName;
                try
                {
                    return System.Reflection.Assembly.Load(fullname);
                }
                catch (Exception e)
                {
                    this.NotifyException(e);
                }
            }

            var dom = AppDomain.CurrentDomain;
            dom.AssemblyResolve += this.dom_AssemblyResolve;
            try
            {
                return Assembly.LoadFrom(name);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                dom.AssemblyResolve -= this.dom_AssemblyResolve;
            }
        }

        /// <summary>
        /// Returns a map from instruction type to its GUI types. Instruction types with no GUI get
        /// an empty list. An exception from one type is logged and the scan goes on, and if loading
        /// the types fails the result is an empty map.
        /// </summary>
        public Dictionary<Type, List<Type>> GetAssemblyMap(Assembly assembly)
        {
            var map = new Dictionary<Type, List<Type>>();
            var allTypes = this.LoadAllTypesFromAssembly(assembly);
            foreach (var t in allTypes)
            {
                try
                {
                    // The else-if means a type that is both a GUI and an instruction is handled
                    // only as a GUI here, unlike in GetInstructions.
                    if (t.IsInterface == false && typeof(IInstructionGUI).IsAssignableFrom(t))
                    {
                        NotifyVerbose("Found GUI: {0}", t.FullName);
                        // Only the first GUIAttrib is used, and the true argument includes
                        // attributes inherited from base classes.
                        var gui = (t.GetCustomAttributes(typeof(GUIAttrib), true).OfType<GUIAttrib>()).FirstOrDefault();
                        if (gui != null)
                        {
                            // A GUI may name instruction types from other assemblies, and each of
                            // them becomes a key. For example, GUI G naming types X and Y yields
                            // X→[G] and Y→[G].
                            gui.InstructionType.ToList().ForEach(i =>
                            {
                                if (map.ContainsKey(i))
                                {
                                    NotifyVerbose("Adding {0} as GUI for {1}", t.Name, i.Name);
                                    var list = map[i];
                                    list.Add(t);
                                    map[i] = list;
                                }
                                else
                                {
                                    NotifyVerbose("Adding {0} as GUI for {1}", t.Name, i.Name);

                                    map.Add(i, new[] { t }.ToList());
                                }

                            });
                        }
                    }
                    else if (typeof(AbstractInstruction).IsAssignableFrom(t) || t.IsSubclassOf(typeof(AbstractInstruction)) || t.BaseType == typeof(AbstractInstruction))
                    {
                        // Abstract subclasses also qualify, since nothing checks IsAbstract. An
                        // instruction already added as a GUI target keeps its GUI list, because
                        // the key exists.
                        if (!map.ContainsKey(t))
                        {
                            map.Add(t, new Type[] { }.ToList());
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.NotifyException(ex);
                }
            }
            return map;
        }

        /// <summary>
        /// Builds the map in the opposite direction to GetAssemblyMap, from GUI type to the
        /// instruction types it serves. GUI types without GUIAttrib are left out.
        /// </summary>
        private Dictionary<Type, List<Type>> GetGuisInternal(List<Type> types)
        {
            var map = new Dictionary<Type, List<Type>>();
            foreach (var t in types)
            {
                try
                {
                    if (t.IsInterface == false && typeof(IInstructionGUI).IsAssignableFrom(t))
                    {
                        NotifyVerbose("Found GUI: {0}", t.FullName);
                        var gui = (t.GetCustomAttributes(typeof(GUIAttrib), true).OfType<GUIAttrib>()).FirstOrDefault();
                        if (gui != null)
                        {
                            map.Add(t, gui.InstructionType.ToList());
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.NotifyException(ex);
                }
            }

            return map;
        }

        /// <summary>
        /// Unlike the parameterless GetGuis, this overload returns GUI type → instruction types for
        /// a whole assembly and leaves the static map untouched.
        /// </summary>
        public Dictionary<Type, List<Type>> GetGuis(Assembly assembly)
        {
            var allTypes = this.LoadAllTypesFromAssembly(assembly);
            return GetGuisInternal(allTypes);
        }

        /// <summary>
        /// Calls GetTypes with the resolver hooked, so dependencies can come from ProbePath. Errors
        /// are logged rather than thrown. After any failure the result is an empty list, not the
        /// subset of types that did load.
        /// </summary>
        private List<Type> LoadAllTypesFromAssembly(Assembly assembly)
        {
            var types = new Type[0];
            var dom = AppDomain.CurrentDomain;
            dom.AssemblyResolve += this.dom_AssemblyResolve;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Gathers every loader error into one message: the error text, the fusion log when
                // it is a FileNotFoundException that has one, and a blank separating line.
                var sb = new StringBuilder();
                foreach (var exSub in ex.LoaderExceptions)
                {
                    sb.AppendLine(exSub.Message);
                    if (exSub is FileNotFoundException)
                    {
                        var exFileNotFound = exSub as FileNotFoundException;
                        // FusionLog is filled only when assembly binding logging is enabled, so it
                        // is often empty.
                        if (!string.IsNullOrEmpty(exFileNotFound.FusionLog))
                        {
                            sb.AppendLine("Fusion Log:");
                            sb.AppendLine(exFileNotFound.FusionLog);
                        }
                    }
                    sb.AppendLine();
                }
                string errorMessage = sb.ToString();
                NotifyError(errorMessage);
            }
            catch (Exception ex)
            {
                NotifyException(ex);
            }
            finally
            {
                dom.AssemblyResolve -= this.dom_AssemblyResolve;
            }

            return types.ToList();
        }

        /// <summary>
        /// Works like the GUI branch of GetAssemblyMap, but writes into the static AvailableGUIs,
        /// so registrations build up across calls and instances. A GUI type processed again is
        /// added to the list again.
        /// </summary>
        private void ProcessGui(Type t)
        {
            NotifyVerbose("Found GUI: {0}", t.FullName);
            var gui = (t.GetCustomAttributes(typeof(GUIAttrib), true).OfType<GUIAttrib>()).FirstOrDefault();
            if (gui != null)
            {
                gui.InstructionType.ToList().ForEach(i =>
                {
                    if (AvailableGUIs.ContainsKey(i))
                    {
                        NotifyVerbose("Adding {0} as GUI for {1}", t.Name, i.Name);

                        var list = AvailableGUIs[i];
                        list.Add(t);
                        AvailableGUIs[i] = list;
                    }
                    else
                    {
                        NotifyVerbose("Adding {0} as GUI for {1}", t.Name, i.Name);

                        AvailableGUIs.Add(i, new[] { t }.ToList());
                    }

                });
            }
        }
        /// <summary>
        /// When the assembly carries AssemblyInstructions, its listed types are returned without
        /// loading every type, and GUIs are registered only when AssemblyGuis is also present.
        /// Without that attribute, deep=false returns an empty list, and deep=true scans all types.
        /// </summary>
        public List<System.Type> GetInstructions(Assembly assembly, bool deep)
        {
            var instructionTypes = new List<Type>();

            var instructionList =
                        assembly.GetCustomAttributes(
                            typeof(AssemblyInstructions),
                            false).FirstOrDefault() as AssemblyInstructions;
            if (instructionList != null)
            {
                instructionTypes.AddRange(instructionList.InstructionType);

                var guiList =
                        assembly.GetCustomAttributes(
                            typeof(AssemblyGuis),
                            false).FirstOrDefault() as AssemblyGuis;
                if (guiList != null)
                {
                    foreach (var t in guiList.InstructionType)
                    {
                        // On AssemblyGuis, the InstructionType property holds the GUI types to
                        // register.
                        ProcessGui(t);
                    }
                }
            }
            else if (deep)
            {
                var allTypes = this.LoadAllTypesFromAssembly(assembly);
                foreach (var t in allTypes)
                {
                    try
                    {
                        // These are two separate ifs, so in a deep scan a type that is both a GUI
                        // and an instruction is registered as a GUI and also returned as an
                        // instruction.
                        if (t.IsInterface == false && typeof(IInstructionGUI).IsAssignableFrom(t))
                        {
                            ProcessGui(t);
                        }
                        if (typeof(AbstractInstruction).IsAssignableFrom(t) || t.IsSubclassOf(typeof(AbstractInstruction))
                                || t.BaseType == typeof(AbstractInstruction))
                        {
                            instructionTypes.Add(t);
                        }
                    }
                    catch (Exception ex)
                    {
                        NotifyException(ex);
                    }
                }
            }
            return instructionTypes;
        }

        /// <summary>
        /// Logs one entry listing each public property and public instance field rendered as XML.
        /// XmlCDataSection members, Response, ResultTable, Result and fields marked DontCopy are left out.
        /// A NotSupportedException silently skips that member; any other error is logged and the
        /// member is skipped.
        /// </summary>
        public void PrintConfiguration()
        {
            var type = this.GetType();
            var properties = type.GetPublicProperties();
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
            var entry = new LogEntry("PrintConfiguration", "Configuration Settings ----", ULSTraceLevel.VerboseEx);
            properties.ToList().ForEach(i =>
                                        {
                                            try
                                            {
                                                // Properties are filtered by type and name only; the
                                                // DontCopy check below applies to fields alone.
                                                if (i.PropertyType != typeof(XmlCDataSection)
                                                    && i.Name != "Response" && i.Name != "ResultTable" && i.Name != "Result")
                                                {
                                                    entry.Props.Add(i.Name, i.Fenmemex_GetValueAsXml(this));
                                                }
                                            }
                                            catch (NotSupportedException) { }
                                            catch (Exception ex)
                                            {
                                                this.NotifyError("Error getting property value: {0}", i.Name);
                                                this.NotifyException(ex);
                                            }
                                        });

            fields.ToList().ForEach(i =>
                                    {
                                        try
                                        {
                                            var ignored = i.GetCustomAttributes(typeof(DontCopyAttribute), true);
                                            if (i.FieldType != typeof(XmlCDataSection))
                                            {
                                                if (ignored == null || ignored.Length == 0)
                                                {
                                                    if (i.Name != "Response" && i.Name != "ResultTable")
                                                    {
                                                        // Fields use Fenmemex_GetValueAsXML and properties
                                                        // Fenmemex_GetValueAsXml; in both loops the value is
                                                        // stored under the member's own name.
                                                        entry.Props.Add(i.Name, i.Fenmemex_GetValueAsXML(this));
                                                    }
                                                }
                                            }
                                        }
                                        catch (NotSupportedException) { }
                                        catch (Exception ex)
                                        {
                                            this.NotifyError("Error getting field value: {0}", i.Name);
                                            this.NotifyException(ex);
                                        }
                                    });
            // The entry is logged once, after both loops, so a member that fails leaves only its
            // own value out.
            this.NotifyGeneric(entry);
        }
        /// <summary>
        /// Logs one verbose line per public property and public instance field, framed by start and
        /// end lines. Nothing is excluded here, and every exception, including
        /// NotSupportedException, is logged before moving on.
        /// </summary>
        public void PrintConfigurationOld()
        {
            var type = this.GetType();
            var properties = type.GetPublicProperties();
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
            this.NotifyVerbose("Configuration ----------------------");
            properties.ToList().ForEach(i =>
                                        {
                                            try
                                            {
                                                this.NotifyVerbose("{0}:  {1}", i.Name, i.Fenmemex_GetValueAsXml(this));
                                            }
                                            catch (Exception ex)
                                            {
                                                this.NotifyError("Error getting property value: {0}", i.Name);
                                                this.NotifyException(ex);
                                            }
                                        });

            fields.ToList().ForEach(i =>
                                    {
                                        try
                                        {
                                            this.NotifyVerbose("{0}:  {1}", i.Name, i.Fenmemex_GetValueAsXML(this));
                                        }
                                        catch (Exception ex)
                                        {
                                            this.NotifyError("Error getting field value: {0}", i.Name);
                                            this.NotifyException(ex);
                                        }
                                    });
            this.NotifyVerbose("Configuration End ----------------------");
        }

        #endregion Public Methods and Operators

        public override string ToString()
        {
            // Gives the runtime type name followed by InstanceId, for example "MyInstruction: 42".
            return string.Format("{0}: {1}", GetType().Name, InstanceId);
        }

        /// <summary>
        /// Whether a crawling instruction may go on to its next address: until a stop is asked.
        /// </summary>
        protected static bool IsNextUrl(AbstractInstruction instruction)
        {
            // A loop that uses this as its condition ends at its next check after StopPending is
            // set.
            return !instruction.StopPending;
        }

        // Other names of StopPending and ResultTable (the SharePoint instructions of solreDor.Instructions.SP).
        [XmlIgnore]
        public bool Cancelled
        {
            get { return StopPending; }
        }

        [XmlIgnore]
        public bool StopProcess
        {
            get { return StopPending; }
        }

        /// <summary>
        /// Each alias reads StopPending at the moment of the call, so all of them always agree.
        /// </summary>
        public bool StopProcessing()
        {
            return StopPending;
        }

        public bool WorkerShouldStop()
        {
            return StopPending;
        }

        // Other names of StopPending, ResultTable and the log (the taxonomy instructions of solreDor.Instructions.Taxonomy).
        public bool IsInterruptedByUser()
        {
            return StopPending;
        }

        /// <summary>
        /// Goes through the ResultTable setter, so listeners receive a "ResultTable" change.
        /// </summary>
        public void Report(DataTable table)
        {
            ResultTable = table;
        }

        /// <summary>
        /// Logs the text and adds it as a line to the response.
        /// </summary>
        public void AppendLog(string text)
        {
            NotifyInformation(text);
            // Each append goes through the Response setter, so PropertyChanged is raised once per
            // line. Every line ends with Environment.NewLine.
            Response += text + Environment.NewLine;
        }

        public void HandleException(Exception ex)
        {
            NotifyException(ex);
        }

        /// <summary>
        /// Hands the instruction's finished table on as its result table.
        /// </summary>
        public void Completed(AbstractInstruction instruction, DataTable table)
        {
            // Sets the table on the instruction passed in, which may differ from this one, so the
            // change event comes from that instance.
            instruction.ResultTable = table;
        }

        /// <summary>
        /// The instruction's result (the SPServer instructions of solreDor.Instructions.SPServer): a table is its ResultTable,
        /// any other value its Response, as text.
        /// </summary>
        [XmlIgnore]
        public object Result
        {
            // The table wins whenever one is set. With ResultTable null and Response "done", the
            // getter returns "done". The setter turns a null value into an empty Response, because
            // Convert.ToString of a null object gives an empty string. Setting text leaves an
            // existing table in place, so the getter keeps returning the table.
            get { return (object)ResultTable ?? Response; }
            set
            {
                if (value is DataTable) ResultTable = (DataTable)value;
                else Response = Convert.ToString(value);
            }
        }

        // Instructions this one made for a later run (an export's update), written out by AddFile.
        private readonly List<AbstractInstruction> subInstructions = new List<AbstractInstruction>();

        /// <summary>
        /// A copy of this instruction's settings, made through its XML.
        /// </summary>
        public virtual object Clone()
        {
            // Passing the runtime type makes the copy an instance of the concrete subclass rather
            // than of AbstractInstruction.
            return InstructionCoordinator.Desearilize(GetType(), InstructionCoordinator.Serialize(this));
        }

        public void AddSubInstruction(AbstractInstruction instruction)
        {
            // Sub-instructions are kept in the order added, and AddFile picks the most recent one
            // of a type.
            subInstructions.Add(instruction);
        }

        /// <summary>
        /// Writes the last sub-instruction of that type to the file, as an instruction file to run.
        /// </summary>
        public void AddFile(string name, Type type)
        {
            // Matching uses the exact runtime type, so a subclass instance does not count. With no
            // match, Last throws InvalidOperationException. An existing file at that name is
            // overwritten.
            File.WriteAllText(name, InstructionCoordinator.Serialize(subInstructions.Last(i => i.GetType() == type)));
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private DataTable _ResultTable;
        private bool _StopPending;

        /// <summary>
        /// Raises this instance's event with another instruction as sender, so a listener on a
        /// parent learns which child changed.
        /// </summary>
        protected void BubbleUpOnPropertyChanged(AbstractInstruction instruction, string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(instruction, new PropertyChangedEventArgs(name));
            }
        }

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion INotifyPropertyChanged Members
        #region DataTable Lists

        /// <summary>
        /// The columns are the union of all keys, in the order first seen, and all values are
        /// stored as strings. Rows lacking a key hold DBNull there. For example, [{A:1},{B:2}]
        /// gives columns A and B; the first row has B null and the second has A null. An empty list
        /// gives a table with no columns.
        /// </summary>
        public System.Data.DataTable ListToTable(List<Dictionary<string, string>> rows)
        {
            var dt = new System.Data.DataTable("Results");

            rows.ForEach(props =>
                        {
                            props.ToList().ForEach(i =>
                                                   {
                                                       // Columns can be added after rows exist; the earlier
                                                       // rows then hold DBNull in the new column.
                                                       if (!dt.Columns.Contains(i.Key))
                                                       {
                                                           dt.Columns.Add(new System.Data.DataColumn(i.Key));
                                                       }
                                                   });
                            var dr = dt.NewRow();
                            props.ToList().ForEach(i => dr[i.Key] = i.Value);
                            dt.Rows.Add(dr);
                        });
            dt.AcceptChanges();
            return dt;
        }

        /// <summary>
        /// Each row becomes a dictionary keyed by column name, with null cells turned into empty
        /// strings, so a round trip through ListToTable turns missing values into "". A null table
        /// gives an empty list.
        /// </summary>
        public List<Dictionary<string, string>> TableToList(System.Data.DataTable table)
        {
            var list = new List<Dictionary<string, string>>();

            if (table != null)
            {
                foreach (System.Data.DataRow row in table.Rows)
                {
                    var dic = new Dictionary<string, string>();
                    foreach (System.Data.DataColumn col in table.Columns)
                    {
                        string value = string.Empty;
                        if (!row.IsNull(col))
                        {
                            value = row[col].ToString();
                        }
                        dic.Add(col.ColumnName, value);
                    }
                    list.Add(dic);
                }
            }
            return list;
        }

        /// <summary>
        /// Keeps the first row for each value of the column, compared as text, and removes the
        /// later ones from the same table, which is also returned. DBNull gives "", so null and
        /// empty cells count as duplicates of each other. For example, the values a, b, a, "", null
        /// lose the third and fifth rows.
        /// </summary>
        public System.Data.DataTable RemoveDuplicates(System.Data.DataTable table, string columnName)
        {
            var foundValues = new List<string>();
            var dupRows = new List<DataRow>();

            foreach (DataRow row in table.Rows)
            {
                var val = row[columnName].ToString();

                if (foundValues.Contains(val))
                {
                    dupRows.Add(row);
                }
                else
                {
                    foundValues.Add(val);
                }
            }

            // The rows are removed after the scan, because removing rows while foreach walks
            // table.Rows would throw.
            dupRows.ForEach(i => table.Rows.Remove(i));
            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Sorts ascending into a copy with the same schema, leaving the input table as it was.
        /// Columns of other types than string, int and DateTime are sorted by their values' own order.
        /// </summary>
        public System.Data.DataTable Sort(string dir, System.Data.DataTable table, DataColumn sortColumn)
        {
            // Clone copies the schema but no rows. ImportRow then copies each row, in sorted
            // order, into the new table.
            var newTable = table.Clone();
            EnumerableRowCollection<DataRow> query = null;

            if (sortColumn.DataType == typeof(string))
            {
                query = from order in table.AsEnumerable() orderby order.Field<string>(sortColumn.ColumnName) select order;
            }
            else if (sortColumn.DataType == typeof(int))
            {
                query = from order in table.AsEnumerable() orderby order.Field<int>(sortColumn.ColumnName) select order;
            }
            else if (sortColumn.DataType == typeof(DateTime))
            {
                query = from order in table.AsEnumerable() orderby order.Field<DateTime>(sortColumn.ColumnName) select order;
            }
            else
            {
                // Sorts by the raw cell objects with the default comparer, so the values must
                // implement IComparable.
                query = from order in table.AsEnumerable() orderby order[sortColumn] select order;
            }

            query.ToList().ForEach(i => newTable.ImportRow(i));
            newTable.AcceptChanges();
            return newTable;
        }

        #endregion DataTable Lists
    }
}
