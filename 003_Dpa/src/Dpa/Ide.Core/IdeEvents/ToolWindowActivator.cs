/*
 * Implements IToolWindowActivator by firing the DPA model's ActivateToolWindow signal with true;
 * the model is the only state kept.
 */
using DPA.Plugin.Implementation;
using DPA.Plugin.Interfaces;
using JetBrains.Diagnostics;
using JetBrains.Lifetimes;
using JetBrains.Rider.Model;
using JetBrains.Util;

namespace JetBrains.DPA.Ide.Core.IdeEvents
{
    public class ToolWindowActivator : IToolWindowActivator
    {
        private readonly DpaModel myDpaModel;

        public ToolWindowActivator(DpaModel dpaModel)
        {
            myDpaModel = dpaModel;
        }

        public void Activate()
        {
            myDpaModel.ActivateToolWindow.Fire(true);
        }
    }
}
