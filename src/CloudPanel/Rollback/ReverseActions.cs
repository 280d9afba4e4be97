using CloudPanel.Exchange;
using CloudPanel.Settings;
using log4net;
using System;
using System.Collections.Generic;

namespace CloudPanel.Rollback
{
    // Records what a job made, so that RollbackNow can undo it, newest first, when the job fails.
    public class ReverseActions
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(ReverseActions));

        private readonly Stack<KeyValuePair<Actions, string>> actions = new Stack<KeyValuePair<Actions, string>>();

        public void AddAction(Actions action, string identity)
        {
            actions.Push(new KeyValuePair<Actions, string>(action, identity));
        }

        public void RollbackNow()
        {
            while (actions.Count > 0)
            {
                var action = actions.Pop();
                try
                {
                    using (var exchPowershell = ExchPowershell.GetClass(SettingsGetters.ExchangeUri, SettingsRetrieve.Read<string>("AD_USERNAME"), SettingsRetrieve.ReadDecrypt("AD_PASSWORD"), SettingsRetrieve.Read<string>("AD_PRIMARYDC"), SettingsRetrieve.Read<string>("EX_CONNECTION"), SettingsRetrieve.Read<int>("EX_VERSION")))
                    {
                        if (action.Key == Actions.Exch_New_RetentionPolicy)
                        {
                            exchPowershell.Remove_RetentionPolicy(action.Value);
                        }
                        else
                        {
                            exchPowershell.Remove_RetentionPolicyTag(action.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Error rolling back {0} {1}: {2}", action.Key, action.Value, ex.ToString());
                }
            }
        }
    }
}
