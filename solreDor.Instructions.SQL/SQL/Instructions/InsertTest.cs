using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using solreDor.Instructions.DTO;
using solreDor.Instructions;
using solreDor.Instructions.SQL.Classes;
using solreDor.Utility.Enums;
using solreDor.SQL.DAC;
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
        /// Gives one ready-made instance with tags, an instance id and a single output parameter,
        /// so a tool can show a filled-in example.
        /// </summary>
        public override     List<AbstractInstruction>                               GetSamples()
        {
            InsertTest test = new InsertTest{

                        Tags = "sample;instructio;test;com.instruction.Instructions.SQL.InsertTest".Split(';'),
                        InstanceId          =   "objInstanceGUID",
            };
            // RequestId is read back as an output value, with o_requestid as its parameter value.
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
        /// <summary>
        /// Runs the request procedure on a connection it opens itself and returns the count from
        /// ExecuteNonQuery; the command and connection are disposed when the method returns.
        /// </summary>
        public override     object                                                  RunCommand(Database objDB)
        {
            var sqlCmd = "pr_RequestDetails";

            using ( var cmd = objDB.GetStoredProcCommand(sqlCmd))
            using ( var conn = objDB.CreateConnection())
            {
                // ExecuteNonQuery needs an open connection, so opening comes before any parameter
                // is added or the command runs.
                conn.Open();
                // The command comes from objDB without a connection, so it must be bound to the
                // opened one before it runs.
                cmd.Connection = conn;
                var param1 = cmd.CreateParameter();
                
                param1.DbType =DbType.Int32;
                param1.Direction = ParameterDirection.Input;
                param1.ParameterName = "@in_custid";
                param1.Value =(2);
                var res1 = cmd.Parameters.Add(param1);
                var param2 = cmd.CreateParameter();
                param2.DbType =DbType.String;
                param2.Direction = ParameterDirection.Input;
                param2.ParameterName = "@in_requestdate";
                param2.Value ="2014-06-12";
                var res2 = cmd.Parameters.Add(param2);
                var param3 = cmd.CreateParameter();
                param3.DbType =DbType.Int32;
                param3.Direction = ParameterDirection.Input;
                param3.ParameterName = "@in_attempt";
                param3.Value ="0";
                var res3 = cmd.Parameters.Add(param3);
                var param5 = cmd.CreateParameter();
                param5.DbType =DbType.String;
                param5.Direction = ParameterDirection.Output;
                param5.ParameterName = "@o_RetVal";
                // The output value starts as DBNull, so nothing is sent in for it.
                param5.Value = DBNull.Value;
                var res5 = cmd.Parameters.Add(param5);
                var param6 = cmd.CreateParameter();
                param6.DbType =DbType.DateTime;
                param6.Direction = ParameterDirection.Output;
                param6.ParameterName = "o_today";
                param6.Value = DateTime.Now;
                var res6 = cmd.Parameters.Add(param6);
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
