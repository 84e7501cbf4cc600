// Stand-in for the front's plug-in API (Resto.Front.Api.V5): the popups the plug-in shows.
using Resto.Front.Api.V5.Data.View;
using System.Collections.Generic;

namespace Resto.Front.Api.V5.UI
{
    public enum ButtonWidth
    {
        Third
    }

    public interface IProgressBar
    {
    }

    public interface IViewManager
    {
        /// <summary>
        /// Returns the chosen item's index, or -1 when the popup is dismissed.
        /// </summary>
        int ShowChooserPopup(string title, IList<string> items, int selectedIndex, ButtonWidth buttonWidth);
        IInputResult ShowInputPopup(string title, InputTypes inputTypes);
        IInputResult ShowExtendedNumericInputPopup(string title, string subtitle, ExtendedInputSettings settings);
        bool ShowYesNoPopup(string title, string message);
    }
}
