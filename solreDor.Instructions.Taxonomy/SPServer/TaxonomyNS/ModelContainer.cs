namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    using System.Data.Objects;
    using System.Data.EntityClient;
    
    /// <summary>
    /// There are no comments for ModelContainer in the schema.
    /// </summary>
    public class ModelContainer : ObjectContext
    {
        /// <summary>
        /// Initializes a new ModelContainer object using the connection string found in the 'ModelContainer' section of the application configuration file.
        /// </summary>
        public ModelContainer()
            : base("name=ModelContainer", "ModelContainer")
        {
        }
    
        /// <summary>
        /// Initialize a new ModelContainer object.
        /// </summary>
        public ModelContainer(string connectionString)
            : base(connectionString, "ModelContainer")
        {
        }
    
        /// <summary>
        /// Initialize a new ModelContainer object.
        /// </summary>
        public ModelContainer(EntityConnection connection)
            : base(connection, "ModelContainer")
        {
        }
    	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
    	private ObjectQuery<TransformationRecord> _TransformationRecords;

    	/// <summary>
    	/// There are no comments for TransformationRecords in the schema.
    	/// </summary>
    	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
    	public ObjectQuery<TransformationRecord> TransformationRecords
    	{
    		get
    		{
    			if ((_TransformationRecords == null))
    			{
    				_TransformationRecords = base.CreateQuery<TransformationRecord>("[TransformationRecords]");
    			}
    			return _TransformationRecords;
    		}
    	}

    	/// <summary>
        /// There are no comments for ModelContainer.TransformationRecords in the schema.
        /// </summary>
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Data.Entity.Design.EntityClassGenerator", "4.0.0.0")]
        public void AddToTransformationRecords(TransformationRecord transformationRecord)
        {
            base.AddObject("TransformationRecords", transformationRecord);
        }
    
    }
}
