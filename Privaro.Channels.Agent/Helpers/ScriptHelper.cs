/*
 * Runs a PowerShell script file and returns the string form of each non-null output object.
 * Execute reads the whole file, trims surrounding whitespace, runs it through the PowerShell SDK,
 * and logs the results along with any error-stream records. A script that produces no output at
 * all is reported as the single entry "error". Exceptions are logged and rethrown to the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Extensions.Logging;

namespace Privaro.Channels.Agent.Helpers
{
    public class ScriptHelper(ILogger<ScriptHelper> logger) : IScriptHelper
    {
        /// <summary>
        /// Execute the script file.
        /// </summary>
        /// <remarks>
        /// <para>
        /// If you use $PSScriptRoot in your Powershell script,
        /// since it is not a file Powershell throws an exception. 
        /// </para>
        /// </remarks>
        /// <param name="filePath">the script file</param> 
        /// <returns>Returns the script results</returns>
        public async Task<List<string>> Execute(string filePath)
        {
            List<string> results = new List<string>();

            try
            {
                logger.LogInformation("Starting execution");

                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    try
                    {
                        using (PowerShell powerShell = PowerShell.Create())
                        {
                            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    // The whole file is treated as one script, with leading and
                                    // trailing whitespace removed.
                                    string scriptTrimEnd = reader.ReadToEnd().Trim().TrimEnd('\r', '\n');

                                    // get the script and launch it
                                    powerShell.AddScript(scriptTrimEnd);
                                    var powerShellResults = await powerShell.InvokeAsync();

                                    // The check counts null output objects too. For example,
                                    // output [null] passes the check and then yields an empty list
                                    // rather than "error".
                                    if (powerShellResults.Any())
                                    {
                                        results = powerShellResults
                                            .Where(x => x != null)
                                            .Select(x => x.ToString())
                                            .ToList();
                                        logger.LogInformation("Execution of {Path} returned \"{Results}\"", Path.GetFileName(filePath), string.Join(";", results));
                                    }
                                    else
                                    {
                                        results.Add("error");
                                        logger.LogInformation("Execution of {Path} returned no value", Path.GetFileName(filePath));
                                    }

                                    // Check if there are any errors
                                    if (powerShell.Streams.Error.Any())
                                    {
                                        // Error-stream records are only logged. They do not make
                                        // the method throw, and the results are still returned.
                                        logger.LogError("PowerShell script execution error - {Error}", string.Join(" ", powerShell.Streams.Error.ToList()));
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception exception)
                    {
                        logger.LogError(exception, "Error while execute PowerShell script");
                        // The exception is rethrown, and the outer catch logs it a second time, so
                        // one failure produces two error entries.
                        throw;
                    }
                    finally
                    {
                        // Closes the runspace on both success and failure, before the using block
                        // disposes it.
                        runspace.Close();
                    }
                }
            }
            catch (System.Exception exception)
            {
                logger.LogError(exception, "Error while create Runspace");
                throw;
            }
            finally
            {
                // Logged on every path, including when an exception propagates.
                logger.LogInformation("Execution ended");
            }

            return results;
        }
    }
}
