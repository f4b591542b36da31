namespace solreDor.Instructions.SQL {
  using System;
  using System.Data;
  using System.Linq;

  /// <summary>
  /// The hooks around a DatabaseInstruction's command: the result reaches the caller as the
  /// instruction's ResultTable (a data set) or Response (a row count or a scalar), an error as a
  /// logged exception.
  /// </summary>
  public static class DispatcherV9 {
    public static void InvokeBefore(DatabaseInstruction instruction, Type dbType) {
      instruction.NotifyVerbose("{0} {1} ({2}) for {3} on {4}", instruction.GetType().Name, instruction.Command,
        instruction.CallType.Value, instruction.ResultType.Value, dbType == null ? "ODBC" : dbType.Name);
    }

    public static void InvokeAfter(DatabaseInstruction instruction, object result) {
      var ds = result as DataSet;
      if (ds != null) {
        instruction.ResultTable = ds.Tables[Constants.TableNameForResultSet];
        instruction.NotifyInformation("{0} rows", ds.Tables.Cast<DataTable>().Sum(t => t.Rows.Count));
      } else {
        instruction.Response = Convert.ToString(result);
        instruction.NotifyInformation("{0}: {1}", instruction.ResultType.Value, instruction.Response);
      }
    }

    public static void InvokeError(DatabaseInstruction instruction, Exception e) {
      instruction.NotifyException(e);
    }
  }
}
