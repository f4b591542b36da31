/*
 * Runs the inherited command through a MySqlDatabase and offers one sample instruction with the
 * default command and result settings. Run catches every exception from InternalRun and passes it
 * to DispatcherV9.InvokeError instead of rethrowing it.
 */
namespace solreDor.Instructions.SQL.Instructions {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Microsoft.Practices.EnterpriseLibrary.Data;
  using EntLibContrib.Data.MySql;

  public sealed class MySqlServerInstruction : DatabaseInstruction  {
    public MySqlServerInstruction(){

    }
    #region Methods
    public override List<AbstractInstruction> GetSamples() {
      var s = new MySqlServerInstruction() {
	Tags = "db".Split(','),
	InstanceId = 0xc32.ToString(),
	_ConnectionString = "REPLACE_ME",
      };

      return (new AbstractInstruction[] { s}).ToList();
    }
    public override void Run() {
      try {
	InternalRun(typeof(MySqlDatabase));
      }catch(Exception e){
	DispatcherV9.InvokeError(this, e);
      }
    }
    #endregion
  }
}
