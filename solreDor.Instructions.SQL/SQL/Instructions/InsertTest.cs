/*
 * Runs the stored procedure pr_RequestDetails through an Enterprise Library Database and also
 * supplies a sample instance of itself. GetSamples builds that instance with tags and one output
 * parameter declaration. RunCommand opens its own connection, binds fixed input and output
 * parameters to a stored-procedure command, and returns the execution result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using solreDor.Instructions.DTO;
using solreDor.Instructions;
using solreDor.SQL.BO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data.Common;

namespace solreDor.Instructions.SQL.Instructions
{
    public class InsertTest : OleDBInstruction
    {

        public InsertTest()
        {}

        /// <summary>
        /// Returns a one-element list; splitting the tag string on ';' yields four tags.
        /// </summary>
        public override List<AbstractInstruction> GetSamples()
        {
            InsertTest test = new InsertTest{

                        Tags = "sample;instructio;test;com.instruction.Instructions.SQL.InsertTest".Split(';'),
                        InstanceId          =   "objInstanceGUID",
            };
            // The sample declares RequestId as a string output parameter, so its value is expected
            // back from the database rather than sent to it.
            test.Parameters.Add(new CommandParameter(){
                ParameterName = "RequestId",
                DbType = System.Data.DbType.String,
                Value = "o_requestid",
                Direction  =  System.Data.ParameterDirection.Output
            });
            


            return new AbstractInstruction[]{
                test,
            }.ToList();
        }
        public override object RunCommand(Database db)
        {
            var sqlCmd = "pr_RequestDetails";

            // Both objects are disposed when the block ends, the connection first because disposal
            // runs in reverse order of declaration.
            using ( var cmd = db.GetStoredProcCommand(sqlCmd))
            using ( var conn = db.CreateConnection())
            {
                conn.Open();
                // The command comes from db without a connection, so it must be bound to the
                // opened one before it runs.
                cmd.Connection = conn;
                // Creating parameters through the command gives them the command's
                // provider-specific parameter type.
                var custId = cmd.CreateParameter();
                
                custId.DbType =DbType.Int32;
                custId.Direction = ParameterDirection.Input;
                custId.ParameterName = "@in_custid";
                custId.Value = 2;
                cmd.Parameters.Add(custId);
                var requestDate = cmd.CreateParameter();
                requestDate.DbType =DbType.String;
                requestDate.Direction = ParameterDirection.Input;
                requestDate.ParameterName = "@in_requestdate";
                requestDate.Value ="2014-06-12";
                cmd.Parameters.Add(requestDate);
                var attempt = cmd.CreateParameter();
                attempt.DbType =DbType.Int32;
                attempt.Direction = ParameterDirection.Input;
                attempt.ParameterName = "@in_attempt";
                attempt.Value ="0";
                cmd.Parameters.Add(attempt);
                // Output parameters carry initial values only until execution, after which the
                // procedure's returned values can be read from them.
                var retVal = cmd.CreateParameter();
                retVal.DbType =DbType.String;
                retVal.Direction = ParameterDirection.Output;
                retVal.ParameterName = "@o_RetVal";
                retVal.Value = DBNull.Value;
                cmd.Parameters.Add(retVal);
                var today = cmd.CreateParameter();
                today.DbType =DbType.DateTime;
                today.Direction = ParameterDirection.Output;
                today.ParameterName = "o_today";
                today.Value = DateTime.Now;
                cmd.Parameters.Add(today);
                // The boxed rows-affected count is returned; the output parameter values are not
                // included in the result.
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
