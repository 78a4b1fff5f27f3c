/*
 * Builds a hidden full-screen shade holding a menu card and shows or hides it through its display
 * style. Open reads the current speed through the supplied getter and sets speed 0. Close puts the
 * stored speed back, so the two calls bracket each pause.
 */
using System;
using TheGreatGame.Client;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI
{
    /// <summary>
    /// The in-world pause menu. Only the industry-standard set — continue, debug, exit.
    /// Pauses the simulation while open and restores the speed it found.
    /// </summary>
    public sealed class GameMenu
    {
        public bool IsOpen => _shade.style.display == DisplayStyle.Flex;

        readonly VisualElement _shade;
        readonly Func<int> _speed;
        readonly Action<int> _setSpeed;
        int _speedBefore;

        public GameMenu(VisualElement root, Action toggleDebug, Func<int> speed, Action<int> setSpeed)
        {
            _speed = speed;
            _setSpeed = setSpeed;
            _shade = UiKit.Box("menu-shade");
            // Position picking lets the shade itself receive the pointer-down events checked
            // below.
            _shade.pickingMode = PickingMode.Position;

            var card = UiKit.Box("card", "menu-card");
            card.Add(UiKit.Text("The Great Game", "menu-title"));
            card.Add(UiKit.Button("Продолжить", Close, "menu-button"));
            // Closing after the toggle resumes the game with the debug panel already switched.
            card.Add(UiKit.Button("Отладка и производительность (F3)", () => { toggleDebug(); Close(); }, "menu-button"));
            card.Add(UiKit.Button("Выйти из игры", Quit, "menu-button", "menu-quit"));
            _shade.Add(card);

            _shade.RegisterCallback<PointerDownEvent>(e =>
            {
                // Clicks on the card or its buttons have another target and leave the menu open.
                if (e.target == _shade) Close(); // click outside the card resumes
            });
            _shade.style.display = DisplayStyle.None;
            root.Add(_shade);
        }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        public void Open()
        {
            _speedBefore = _speed();
            _setSpeed(0);
            _shade.style.display = DisplayStyle.Flex;
        }

        public void Close()
        {
            // The guard stops a second Close from reapplying the saved speed over a speed that has
            // changed since.
            if (!IsOpen) return;
            _shade.style.display = DisplayStyle.None;
            _setSpeed(_speedBefore);
        }

        static void Quit() => UnityEngine.Application.Quit();
    }
}
