namespace solreDor.Instructions
{
    using System;
    using System.CodeDom.Compiler;
    using System.Linq;
    using System.Reflection;
    using Microsoft.CSharp;
    using solreDor.Instructions.DTO;

    /// <summary>
    /// Compiles Code, a C# file holding an AbstractInstruction subclass, and runs that instruction,
    /// relaying its logs, Inspect calls and StopPending, and taking back its Response and ResultTable.
    /// </summary>
    public class OnTheFlyInstruction : AbstractInstruction
    {
        public string Code = string.Empty;
        // Set by the samples of the SharePoint instructions (solreDor.Instructions.SP); nothing reads them.
        public string LoggingMethod;
        public string BlockOnFail;
        // Set by the samples of the SharePoint server instructions (solreDor.Instructions.SPServer); nothing reads it.
        public string Command;
        /// <summary>
        /// An instruction's XML, which RemoteInstruction sends as it is (the samples of solreDor.Instructions.SPServer set it too).
        /// </summary>
        public string Instruction = string.Empty;

        /// <summary>
        /// Another name of Code.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string CodeExecuted
        {
            get { return Code; }
            set { Code = value; }
        }

        /// <summary>
        /// Sets Code to the given text.
        /// </summary>
        public OnTheFlyInstruction WithText(string code)
        {
            Code = code;
            return this;
        }

        /// <summary>
        /// Sets Code to the given C# source.
        /// </summary>
        public void SetSourceCode(string code)
        {
            Code = code;
        }

        AbstractInstruction instr;

        public OnTheFlyInstruction()
        {
            this.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "StopPending" && instr != null && instr.StopPending != StopPending)
                    instr.StopPending = StopPending;
            };
        }

        /// <summary>
        /// Compiles Code in memory against the assemblies loaded in this AppDomain; compiler errors
        /// are logged and give false.
        /// </summary>
        public bool Compile(out Assembly assembly)
        {
            assembly = null;
            var parameters = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
            var references = AppDomain.CurrentDomain.GetAssemblies()
                .Where(i => !i.IsDynamic && !string.IsNullOrEmpty(i.Location) && i.GetName().Name != "mscorlib")
                .GroupBy(i => i.GetName().Name).Select(g => g.First().Location);
            parameters.ReferencedAssemblies.AddRange(references.ToArray());
            using (var provider = new CSharpCodeProvider())
            {
                var results = provider.CompileAssemblyFromSource(parameters, Code);
                foreach (CompilerError error in results.Errors)
                {
                    if (error.IsWarning) NotifyVerbose("Line {0}: {1}", error.Line, error.ErrorText);
                    else NotifyError("Line {0}: {1} {2}", error.Line, error.ErrorNumber, error.ErrorText);
                }
                if (results.Errors.HasErrors) return false;
                assembly = results.CompiledAssembly;
                return true;
            }
        }

        public override void Run()
        {
            Assembly assembly;
            if (!Compile(out assembly)) return;
            var type = assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(AbstractInstruction).IsAssignableFrom(t));
            if (type == null)
            {
                NotifyError("The code holds no instruction class.");
                return;
            }
            instr = (AbstractInstruction)Activator.CreateInstance(type);
            instr.ResultTable = this.ResultTable;
            instr.Response = this.Response;
            instr.NotifyEvent += this.NotifyGeneric;
            instr.OnInspect += (prop, e) => this.Inspect(prop, e);
            instr.StopPending = this.StopPending;
            instr.Execute();
            this.ResultTable = instr.ResultTable;
            this.Response = instr.Response;
        }
    }
}
