/*
 * Registers a LiveSplit component factory through the assembly attribute, so the host can find it
 * and build the component from the live state. It also exposes update metadata, deriving the
 * update XML address from one base address.
 */
using LiveSplit.Model;
using LiveSplit.UI.Components;
using System;
using UpdateManager;

[assembly: ComponentFactory(typeof(LiveSplit.Analytics.AnalyticsComponentFactory))]

namespace LiveSplit.Analytics
{
    public class AnalyticsComponentFactory : IComponentFactory, IUpdateable
    {
        public string ComponentName => "LSS Auto-Upload";
        public string Description => "Automatically uploads your splits to splits-archive.example after each run";
        public ComponentCategory Category => ComponentCategory.Other;

        /// <summary>
        /// The host passes in its shared state, and the new component receives it when it is
        /// constructed.
        /// </summary>
        public IComponent Create(LiveSplitState state)
        {
            try
            {
                return new AnalyticsComponent(state);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public string UpdateName => ComponentName;
        public string UpdateURL => "https://raw.githubusercontent.com/example-user/livesplit.component/main/";
        /// <summary>
        /// Built by appending to UpdateURL, so changing the base address moves both values
        /// together.
        /// </summary>
        public string XMLURL => UpdateURL + "update.xml";
        public Version Version => Version.Parse("1.0.10");
    }
}
