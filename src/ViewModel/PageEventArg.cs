/*
 * Carries the page that a view model asks the shell to show.
 */
using System;

namespace ObriNor.ViewModel
{
    public class PageEventArg : EventArgs
    {
        public PageEventArg(Pages page)
        {
            Page = page;
        }

        public Pages Page { get; set; }
    }
}
