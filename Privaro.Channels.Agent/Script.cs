/*
 * Runs one PowerShell script file in-process and returns its output objects as strings. A run with
 * no output yields a single "error" entry. Any failure is rethrown to the caller after "Execution
 * ended" is logged.
 */
using System;

using System.IO;

using NLog;

using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Privaro.Channels.Agent
{
    public static class Script
    {
        public static Logger Logger => LogManager.GetCurrentClassLogger();

        public static List<string> Execute(string filePath)
        {
            List<string> result = new List<string>();
            try
            {
                Logger.Info("Starting execution");
                
                // The session state sets the Unrestricted execution policy, so policy does not
                // stop the script file from running.
                InitialSessionState initialSessionState = InitialSessionState.CreateDefault();
                initialSessionState.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Unrestricted;

                using (Runspace runspace = RunspaceFactory.CreateRunspace(initialSessionState))
                {
                    runspace.Open();
                    try
                    {
                        using (PowerShell ps = PowerShell.Create(initialSessionState))
                        {
                            ps.AddCommand(filePath);

                            var returnValues = ps.Invoke();

                            if (returnValues.Any())
                            {
                                // Null outputs are dropped. If every output is null, the list is
                                // empty rather than holding "error".
                                result = returnValues.Where(x => x != null).Select(x => x.ToString()).ToList();
                                Logger.Info("Execution of " + Path.GetFileName(filePath) + " returned \"" + string.Join(";", result) + "\"");
                            }
                            else
                            {
                                // "error" is the marker callers receive when the script produced
                                // no output at all.
                                result.Add("error");
                                Logger.Warn("Execution of " + Path.GetFileName(filePath) + " returned no value");
                            }
                        }
                    }
                    catch(Exception exception)
                    {
                        throw exception;
                    }
                    finally
                    {
                        runspace.Close();
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Logged on success and on failure alike.
                Logger.Info("Execution ended");
            }

            return result;
        }
    }
}
