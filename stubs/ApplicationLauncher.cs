// Stand-in for the game's toolbar (KSP.UI.Screens.ApplicationLauncher): it keeps the buttons that
// plug-ins add, and the host toggles them as a player would.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes
        {
            FLIGHT = 4
        }

        public static readonly ApplicationLauncher Instance = new ApplicationLauncher();
        public static bool Ready;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton(onTrue, onFalse);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            Buttons.Remove(button);
        }
    }

    public class ApplicationLauncherButton
    {
        private readonly Callback _onTrue;
        private readonly Callback _onFalse;
        private bool _isOn;

        public ApplicationLauncherButton(Callback onTrue, Callback onFalse)
        {
            _onTrue = onTrue;
            _onFalse = onFalse;
        }

        /// <summary>
        /// A player's click: switches the button and calls the plug-in back.
        /// </summary>
        public void Toggle()
        {
            _isOn = !_isOn;
            if (_isOn) _onTrue();
            else _onFalse();
        }

        public void SetFalse(bool makeCall)
        {
            if (!_isOn) return;
            _isOn = false;
            if (makeCall) _onFalse();
        }
    }
}
