/*
 * Five attribute classes share one shape: each holds a list of types in the public InstructionType
 * field and has three constructors. The first three attributes apply to classes and the last two
 * apply to assemblies. Code that reads these attributes must accept a null field as well as an
 * array.
 */
namespace solreDor.Instructions {
    using System;
    using solreDor.Instructions;
    /// <summary>
    /// Attribute to define the behaviour of the syntax conversors to code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class GUIAttrib : Attribute {
        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        public Type[] InstructionType;

        public GUIAttrib(): base() {
        }

        public GUIAttrib(Type type)
            : base() {
            // A single type is wrapped in a one-element array, so readers see an array whichever
            // constructor was used.
            InstructionType = new Type[] { type };
        }

        public GUIAttrib(Type[] type)
            : base() {
            // The caller's array reference is stored directly, so later changes to that array show
            // here, and a null argument leaves the field null.
            InstructionType = type;
        }
    }

    /// <summary>
    /// Attribute to define the behaviour of the syntax conversors to code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class InstructionAttrib : Attribute {
        public Type[] InstructionType;

        public InstructionAttrib(): base() {
        }

        public InstructionAttrib(Type type)
            : base() {
            InstructionType = new Type[] { type };
        }

        public InstructionAttrib(Type[] type)
            : base() {
            InstructionType = type;
        }
    }

    /// <summary>
    /// Attribute to define the behaviour of the syntax conversors to code while in a Loop context.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class GuiIter : Attribute {
        /// <summary>
        /// This has the same shape as InstructionAttrib; only its name and summary separate the
        /// two.
        /// </summary>
        public Type[] InstructionType;

        public GuiIter(): base() {
        }

        public GuiIter(Type type)
            : base() {
            InstructionType = new Type[] { type };
        }

        public GuiIter(Type[] type)
            : base() {
            InstructionType = type;
        }
    }

    /// <summary>
    /// This targets the assembly rather than a class, so a whole assembly can list its types in one
    /// place.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyInstructions : Attribute {
        public Type[] InstructionType;

        public AssemblyInstructions() {
        }

        public AssemblyInstructions(Type type) {
            InstructionType = new Type[] { type };
        }

        public AssemblyInstructions(Type[] type) {
            InstructionType = type;
        }
    }

    /// <summary>
    /// This follows the same pattern as AssemblyInstructions, with a separate attribute name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyGuis : Attribute {
        public Type[] InstructionType;

        public AssemblyGuis() {
        }

        public AssemblyGuis(Type type) {
            InstructionType = new Type[] { type };
        }

        public AssemblyGuis(Type[] type) {
            InstructionType = type;
        }
    }
}
