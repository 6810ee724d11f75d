/*
 * Declares a contract for page view models: validity check, parameter collection, and starting an
 * action.
 */
using System.Collections.Generic;

namespace EprdEditInstaller.ViewModels
{
    interface IPageHandling
    {
        bool PageIsValid();
        void GetParams(Dictionary<string, string> p);
        void StartAction();
    }
}
