/*
 * Contract that builds a page view model from a string page key.
 */
using GarleDex.App.ViewModels;

namespace GarleDex.App.ViewModels;

public interface IPageFactory
{
    PageViewModel Create(string pageKey);
}
