namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    using System.Data.EntityClient;
    using System.Data.Objects;
    using System.Data.Objects.DataClasses;
    using System.Xml.Serialization;
    
    
    /// <summary>
    /// Entity Framework object context for the "ModelContainer" entity container; it exposes the
    /// TransformationRecord set that holds the term mappings read by the taxonomy instruction.
    /// </summary>
    public class ModelContainer : ObjectContext
    {
        /// <summary>
        /// Initializes a new ModelContainer object using the connection string found in the 'ModelContainer' section of the application configuration file.
        /// </summary>
        public ModelContainer() : 
                base("name=ModelContainer", "ModelContainer")
        {
        }
        
        /// <summary>
        /// Initialize a new ModelContainer object.
        /// </summary>
        public ModelContainer(string connectionString) : 
                base(connectionString, "ModelContainer")
        {
        }
        
        /// <summary>
        /// Initialize a new ModelContainer object.
        /// </summary>
        public ModelContainer(EntityConnection connection) : 
                base(connection, "ModelContainer")
        {
        }

        #region ObjectSet Properties
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public ObjectQuery<TransformationRecord> TransformationRecords
        {
            get
            {
                // The query is built lazily on first access and then cached, so every later read
                // returns the same ObjectQuery instance.
                if ((this._TransformationRecords == null))
                {
                    this._TransformationRecords = base.CreateQuery<TransformationRecord>("[TransformationRecords]");
                }
                return this._TransformationRecords;
            }
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        private ObjectQuery<TransformationRecord> _TransformationRecords;
        #endregion
        #region AddTo Methods
        
        /// <summary>
        /// Method for adding a new object to the TransformationRecords EntitySet.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToTransformationRecords(TransformationRecord transformationRecord)
        {
            // Only attaches the record to the context as added; nothing reaches the store until
            // SaveChanges is called on the context.
            base.AddObject("TransformationRecords", transformationRecord);
        }
        #endregion
    }
}
