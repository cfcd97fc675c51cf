/*
 * Collects actions and applies them to each code object passed to Process, in the order they were
 * added. With no actions registered, Process does nothing.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;

namespace JetBrains.ReSharper.Features.WinForms.Designer.External.Surface.Services.PostProcessors
{
    public class CodeObjectProcessor
    {
        /// <summary>
        /// Duplicates are kept, so an action added twice runs twice per object.
        /// </summary>
        private readonly List<Action<CodeObject>> myProcessors = new List<Action<CodeObject>>();

        public void Process(CodeObject codeObject)
        {
            foreach (var processor in myProcessors)
                processor(codeObject);
        }

        public void AddProcessor(Action<CodeObject> processor)
        {
            myProcessors.Add(processor);
        }
    }
}
