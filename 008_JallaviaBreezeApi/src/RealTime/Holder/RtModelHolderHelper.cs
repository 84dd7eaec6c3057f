/*
 * Translates a list of named pre-treatment steps into module instances and appends them to the
 * given list in the setup list's order.
 */
using System;
using System.Collections.Generic;
using NLog;
using Jallavia.Breeze.Api.RealTime.Module;
namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public class RtModelHolderHelper
    {
        private static readonly global::NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Existing entries in modules are kept, and the new modules follow them.
        /// </summary>
        public static void AddModulesFromSetupList(RtModelParameters.RtModuleSetupList setupList, IList<IRtModule> modules, int blocks)
        {
            foreach (RtModelParameters.RtModuleSetup setup in setupList)
            {
                string moduleName = setup.Name;

                // Names are matched case-insensitively using the current culture. snv and log take
                // no setup, while center, derivative and savitzky-golay also receive the block
                // count.
                if (moduleName.Equals("snv", StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new SnvRtModule());
                }
                else if (moduleName.Equals("center", StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new CenterRtModule(setup, blocks));
                }
                else if (moduleName.Equals("uv", StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new UvScaleRtModule(setup));
                }
                else if (moduleName.Equals("derivative", StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new DerivateRtModule(setup, blocks));
                }
                else if (moduleName.Equals("savitzky-golay", StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new SavitzkyGolayRtModule(setup, blocks));
                }
                else if (moduleName.Equals("log", StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new LogarithmRtModule());
                }
                else if (moduleName.Equals("continuumremoval", StringComparison.CurrentCultureIgnoreCase))
                {
                    modules.Add(new ContinuumRemovalRtModule(setup));
                }
                else
                {
                    // Unknown names are logged and skipped rather than failing, so the resulting
                    // chain may be shorter than the setup list.
                    Logger.Warn("Cannot find pre-treatment module: " + moduleName + "");
                }
            }
        }
    }
}
