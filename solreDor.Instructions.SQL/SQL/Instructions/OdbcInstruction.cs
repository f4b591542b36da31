/*
 * Runs the inherited command over ODBC, because passing null to InternalRun makes
 * DatabaseInstruction build a GenericDatabase with OdbcFactory. GetSamples offers one
 * stored-procedure, non-query sample. Run does not catch exceptions, so they reach the caller.
 */
namespace solreDor.Instructions.SQL.Instructions {
  using Microsoft.Practices.EnterpriseLibrary.Data;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Linq;
  using System.Resources;

  public class OdbcInstruction : DatabaseInstruction {

    public OdbcInstruction() {

    }
    #region Methods
    public override void Run() {
      InternalRun(null);
    }

    public override List<AbstractInstruction> GetSamples() {
      var s = new OdbcInstruction() {
	Tags = "db".Split(','),
	InstanceId = 0xA7e.ToString(),
	CallType = CommandType.StoredProcedure,
	Command = "REPLACE_ME",
	ResultType = Resulttype.NonQuery,
      };
      s._ConnectionString = "REPLACE_ME";

      return (new AbstractInstruction[] { s }).ToList();
    }
    #endregion
  }
}
