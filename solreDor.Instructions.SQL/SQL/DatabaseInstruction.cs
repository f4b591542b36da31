/*
 * Runs one configured SQL command against a database and hands the result to DispatcherV9. A
 * subclass calls InternalRun with a Database type, which fires InvokeBefore, lets
 * BackwardsCompatOverride end the run, builds the Database and calls RunCommand. RunCommand builds
 * a stored-procedure or text command, opens its own connection, adds each CommandParameter through
 * ToDbParameter and executes according to ResultType. InvokeAfter then receives that result.
 */
namespace solreDor.Instructions.SQL {
  using Microsoft.Practices.EnterpriseLibrary.Data;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Common;
  using System.Data.Odbc;
  using System.Data.OleDb;
  using System.Linq;
  using System.Security.Cryptography;  
  using App.Resources;
  using solreDor.SQL.BO;
 
  public abstract class DatabaseInstruction : AbstractInstruction {

    public string Command = "SAMPLE COMMAND";
    public List<CommandParameter> Parameters = new List<CommandParameter>();
    /// <summary>
    /// With these defaults, a bare instruction calls Command as a stored procedure and returns the
    /// affected-row count from ExecuteNonQuery.
    /// </summary>
    public EnumProp<CommandType> CallType = new EnumProp<CommandType>(CommandType.StoredProcedure);
    public EnumProp<Resulttype> ResultType = new EnumProp<Resulttype>(Resulttype.NonQuery);

    internal DatabaseInstruction() {
    }
    #region Properties
    protected string _ConnectionString = string.Empty;
    protected string secret = "YA2gJgyeA+SwosCsrWBstQ==";
    public string ConnectionString {
      get {
        return _ConnectionString;
      }
      set {
        // A value containing Constants.CryptoToken is decrypted with secret, and only the plain
        // text is stored. EncryptConnectionString reverses this with the same key.
        if (value.Contains(Constants.CryptoToken))
          _ConnectionString = EncodedData.Decrypt(value, secret);
        else
          _ConnectionString = value;
      }
    }
    #endregion

    #region Methods
    public virtual object RunCommand(Database db){
      DbCommand command = null;
      if (CallType == CommandType.StoredProcedure)
	command = db.GetStoredProcCommand(Command);
      else
	command = db.GetSqlStringCommand(Command);
      // The nested usings dispose the connection and then the command on every return path,
      // including the early returns below.
      using (command) {
	using(var con = db.CreateConnection()){
	  con.Open();
	  command.Connection = con;
	  command = AddParameters(command, Parameters);
	  if (ResultType == Resulttype.DataSet) {
	    DataSet ds = new DataSet();

	    db.LoadDataSet(command, ds, Constants.TableNameForResultSet);
	    return ds;
	  }

	  if (ResultType == Resulttype.NonQuery) {
	    return db.ExecuteNonQuery(command);
	  }

	  if (ResultType == Resulttype.Scalar) {
	    return db.ExecuteScalar(command);
	  }

	  // A ResultType other than DataSet, NonQuery or Scalar runs nothing and yields null.
	  return null;
	}
      }
    }
    #endregion

    #region Encryption
    internal string EncryptConnectionString() {
      return EncodedData.Encrypt(ConnectionString, secret);
    }

    protected void InternalRun(Type dbType) {

      DispatcherV9.InvokeBefore(this, dbType);

      // When the override reports that it has run, InvokeAfter is skipped along with the normal
      // path.
      if (BackwardsCompatOverride(dbType))
        return;


      // No type is ODBC, GenericDatabase is OLE DB, any other Database type brings its provider.
      Database db;
      if (dbType == null)
        db = new GenericDatabase(ConnectionString, OdbcFactory.Instance);
      else if (dbType == typeof(GenericDatabase))
        db = new GenericDatabase(ConnectionString, OleDbFactory.Instance);
      else
        db = (Database)Activator.CreateInstance(dbType, ConnectionString);

      object result = this.RunCommand(db);

      DispatcherV9.InvokeAfter(this, result);


    }

    /// <summary>
    /// Lets a subclass run the instruction its own older way for that database type; true means
    /// it has run and InternalRun stops. This version knows no older way.
    /// </summary>
    protected virtual bool BackwardsCompatOverride(Type dbType) {
      return false;
    }
    #endregion

    private DbCommand AddParameters(DbCommand command, List<CommandParameter> parameters){
      foreach (var p in parameters){
	DbParameter dbParameter = p.ToDbParameter(command);
	command.Parameters.Add(dbParameter);
      }
      return command;
    }
  }
}
