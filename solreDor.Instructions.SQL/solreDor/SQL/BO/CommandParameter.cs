/*
 * Holds the settings for one command parameter in serializable form and turns them into a
 * provider-specific DbParameter. DatabaseInstruction calls ToDbParameter for each entry in its
 * Parameters list on every run, on the command it is about to execute.
 */
namespace solreDor.SQL.BO {
  using System;
  using System.Data;
  using System.Data.Common;
  using System.Security;
  using solreDor.Instructions;
  [Serializable]
  public class CommandParameter {
    private string parameterName;
    private EnumProp<ParameterDirection> direction;
    private int size;
    private EnumProp<DbType> dbType;
    private object value;
    public CommandParameter(  ){

    }
    public string ParameterName {
      get { return parameterName; }
      set { this.parameterName = value; }
    }
    public EnumProp<ParameterDirection> Direction {
      get { 

	return direction; }
      set { this.direction = value; }
    }
    public int Size {
      get { return size; }
      set { this.size = value; }
    }
    public EnumProp<DbType> DbType {
      get { return dbType; }
      set { this.dbType = value; }
    }
    public object Value {
      get { return this.value; }
      set {
		this.value = value;

      } 
    }

    public DbParameter ToDbParameter(DbCommand command){
      // The command creates the parameter itself, so its type matches the command's provider.
      // DbType and Direction are copied through RealValue.
      DbParameter dbParameter = command.CreateParameter();
      dbParameter.ParameterName = this.ParameterName;
      dbParameter.DbType = this.DbType.RealValue;
      dbParameter.Direction = this.Direction.RealValue;
      dbParameter.Size = this.Size;
      // Both null and DBNull become DBNull.Value, so an unset value is sent as a database null.
      if (this.Value == null ||this.Value is DBNull ) {
				dbParameter.Value = DBNull.Value;
      } else {
				dbParameter.Value = this.Value;
      }

      return dbParameter;


    }
  }
}
