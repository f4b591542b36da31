/*
 * Runs the inherited command over OLE DB and offers sample instructions. Passing
 * typeof(GenericDatabase) to InternalRun makes DatabaseInstruction pair the connection string with
 * OleDbFactory instead of constructing the type through Activator. GetSamples returns four
 * instances: two with only a connection string, the parameterised one, and one with a command.
 * Samples without an explicit command keep the base default along with the stored-procedure and
 * non-query settings.
 */
namespace solreDor.Instructions.SQL.Instructions {
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Linq;
  using solreDor.SQL.BO;
  using Microsoft.Practices.EnterpriseLibrary.Data;

  public class OleDBInstruction : DatabaseInstruction  {
      public OleDBInstruction() {

    }

    public override List<AbstractInstruction> GetSamples() {
      var s = new OleDBInstruction() {
	Tags = "db".Split(','),
	InstanceId = 0x65.ToString(),
	_ConnectionString = "REPLACE_ME"
      };



      var s2 = new OleDBInstruction() {
	Tags = "db".Split(','),
	InstanceId = 0x2a6.ToString(),
	_ConnectionString = "REPLACE_ME"
      };

      var s3 = new OleDBInstruction() {
	Tags = "db".Split(','),
	InstanceId = 0x40b.ToString(),
	_ConnectionString = "REPLACE_ME",
	Command = "REPLACE_ME",
      };


      return (new AbstractInstruction[] { s, s2, SampleWithParameters(), s3 }).ToList();
    }

    /// <summary>
    /// Builds a stored-procedure sample with two input and three output parameters. None of them
    /// sets Size, so each keeps 0, which ToDbParameter passes on unchanged.
    /// </summary>
    OleDBInstruction SampleWithParameters() {
      var s = new OleDBInstruction() {
	CallType = CommandType.StoredProcedure,
	ResultType = Resulttype.NonQuery,
	_ConnectionString = "REPLACE_ME",
	Command = "REPLACE_ME",
	Tags = "db".Split(','),
	InstanceId = 0x9C5.ToString()
      };

      var parameter = new CommandParameter() {
	ParameterName = "REPLACE_ME",
	Direction = ParameterDirection.Input,
	DbType = DbType.String,
	Value = 20,
      };
      s.Parameters.Add(parameter);

      parameter = new CommandParameter() {
	ParameterName = "REPLACE_ME",
	Direction = ParameterDirection.Input,
	DbType = DbType.String,
	Value = "REPLACE_ME",
      };
      s.Parameters.Add(parameter);

      parameter = new CommandParameter() {
	ParameterName = "REPLACE_ME",
	Direction = ParameterDirection.Output,
	DbType = DbType.String,
	Value = "REPLACE_ME",
      };
      s.Parameters.Add(parameter);

      // DBNull.Value here and a null value both reach the provider parameter as DBNull.Value.
      parameter = new CommandParameter() {
	ParameterName = "REPLACE_ME",
	Direction = ParameterDirection.Output,
	DbType = DbType.DateTime,
	Value = DBNull.Value,
      };
      s.Parameters.Add(parameter);

      parameter = new CommandParameter() {
	ParameterName = "REPLACE_ME",
	Direction = ParameterDirection.Output,
	DbType = DbType.DateTime,
	Value = DateTime.Now,
      };
      s.Parameters.Add(parameter);
      return s;


    }

    #region Methods
    public override void Run() {
      InternalRun(typeof(GenericDatabase));
    }
    #endregion
  }
}
