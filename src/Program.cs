/*
 * Calls a stored procedure on the local default server instance (pubs database, Windows
 * authentication). When the call raises a SqlException, it prints the exception's number,
 * severity, state, procedure and line, then every SqlError in its Errors collection, then hands
 * the exception to ParseErrorWithRegex. That method handles only error number 50000, pulling the
 * fields of a wrapped error out of the message text; other exception types just have their message
 * printed.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace ErrorTester
{
    class Program
    {
        static void Main(string[] args)
        {
            using (SqlConnection cn = new SqlConnection("server=.;integrated security=sspi;database=pubs"))
            {
                using (SqlCommand cmd = new SqlCommand("error_wrapper_sqlclr4", cn))
                {
                    try
                    {
                        // Marking the command as StoredProcedure makes the text run as a procedure
                        // name rather than as a batch.
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        try
                        {
                            // Opening inside the inner try lets connection failures, which also
                            // surface as SqlException, be reported like errors raised by the
                            // procedure.
                            cn.Open();
                            cmd.ExecuteNonQuery();
                        }
                        catch (SqlException sqlex)
                        {
                            System.Console.WriteLine("--------------- from SqlException ------------");
                            System.Console.WriteLine("Error number: {0} Severity: {1} State: {2} Proc: {3} Line: {4}", sqlex.Number, sqlex.Class, sqlex.State, sqlex.Procedure, sqlex.LineNumber);
                            System.Console.WriteLine(sqlex.Message);
                            System.Console.WriteLine();
                            System.Console.WriteLine("---------------------------------------------");
                            System.Console.WriteLine("Number of SqlErrors: {0}\n", sqlex.Errors.Count);

                            // The collection can hold more than one entry, so each is printed with
                            // its own severity, procedure and line.
                            for (int i = 0; i < sqlex.Errors.Count; i++)
                            {
                                SqlError sqlErr = sqlex.Errors[i];
                                System.Console.WriteLine("SqlError: {0} Severity: {1} State: {2} Proc: {3} Line: {4}", sqlErr.Number, sqlErr.Class, sqlErr.State, sqlErr.Procedure, sqlErr.LineNumber);
                                System.Console.WriteLine(sqlErr.Message);
                                System.Console.WriteLine();
                            }
                            ParseErrorWithRegex(sqlex);
                        }
                        catch (Exception ex)
                        { 
                            // Exceptions other than SqlException get only their message, with no
                            // error fields.
                            System.Console.WriteLine(ex.Message);
                        }
                    }
                    finally
                    {
                        // ignore
                    }
                }
            }
        }

        public static void ParseErrorWithRegex(SqlException sqlex)
        {
            // Number 50000 is what SQL Server reports for RAISERROR called with message text
            // instead of a message id.
            if (sqlex.Number == 50000) {
                System.Console.WriteLine(sqlex.Message);

                // Expects "Error N, Level N, State N, Procedure name, Line N, Message: text"; the
                // procedure name may be schema-qualified, as SQL Server 2017 and later write it.
                Regex r = new Regex("Error\\s(?<e>\\d+),\\sLevel\\s(?<l>\\d+),\\sState\\s(?<s>\\d+),\\sProcedure\\s(?<p>[\\w.]+),\\sLine\\s(?<ln>\\d+),\\sMessage:\\s(?<m>.+)");
                Match m = r.Match(sqlex.Message);
                if(m.Success)
                {
                    string err = m.Result("${e}");
                    string level = m.Result("${l}");
                    string state = m.Result("${s}");
                    string procedureName = m.Result("${p}");
                    string lineNumber = m.Result("${ln}");
                    string message = m.Result("${m}");
                    System.Console.WriteLine("Wrapped error: {0} Severity: {1} State: {2} Proc: {3} Line: {4}", err, level, state, procedureName, lineNumber);
                    System.Console.WriteLine(message);
                }
                else
                {
                    // Only this marker follows the raw message printed above when the wrapped
                    // format is absent.
                    System.Console.WriteLine("unparsable error");
                }
            }
            else
            {
                System.Console.WriteLine("Unexpected error: {0}", sqlex.Message);
            }
        }
    }
}
