/*
 * Lets the lord's avatar do manual work next to a ready construction site, a tree or water, and
 * shows a prompt with a progress bar for building. Update drives it each frame. While idle it
 * rescans the surroundings at most every quarter second of unscaled time and starts a job on a
 * fresh E press. It stops the job on another E press, when the lord moves or when the avatar is no
 * longer working; otherwise it accrues work. Look fills _near, _site and _target, Start copies
 * _near into _doing, Work adds to _gained, and Stop reports the total through LordWork.Record and
 * the say callback.
 */
using System;
using TheGreatGame.Client.View;
using TheGreatGame.Sim;
using TheGreatGame.Sim.Economy;
using TheGreatGame.Sim.Systems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace TheGreatGame.Client.UI
{
    /// <summary>
    /// Работа лорда своими руками: E — помочь на стройке, рубить лес
    /// или ловить рыбу; итоги пишутся в трудовой доклад.
    /// </summary>
    public sealed class LordWorkUI
    {
        /// <summary>
        /// _bar is shown only while building is the chosen job; _fill is its inner element, sized
        /// by UiKit.SetBar.
        /// </summary>
        private readonly VisualElement _box, _fill, _bar;
        private readonly Label _text;
        private readonly Action<string> _say;
        private enum Job { None, Build, Wood, Fish }
        /// <summary>
        /// _near is the best job found by the last scan, and _doing is the job in progress; both
        /// are None when there is nothing.
        /// </summary>
        private Job _near, _doing;
        private ConstructionSite _site;
        private Vector3 _target;
        /// <summary>
        /// Total returned by the LordWork calls since the last Start, which resets it; Stop reports
        /// it.
        /// </summary>
        private float _gained;
        /// <summary>
        /// Unscaled time of the next scan, so scanning still runs while the game speed is zero.
        /// </summary>
        private float _nextLook;

        private static GameSession Game => GameSession.Instance;

        public LordWorkUI(VisualElement root, Action<string> say)
        {
            _say = say;
            _box = UiKit.Box("work-prompt");
            _box.pickingMode = PickingMode.Ignore;
            _text = UiKit.Text("", "work-prompt-text");
            _box.Add(_text);
            _bar = UiKit.Bar(out _fill);
            _box.Add(_bar);
            root.Add(_box);
            // Stays hidden until Show finds a job to offer or one in progress.
            _box.style.display = DisplayStyle.None;
        }

        /// <summary>Сразу начать работу, если рядом есть дело.</summary>
        public bool StartHere(WorldView world, CameraRig rig)
        {
            // The scan runs at once, ignoring the _nextLook throttle, so the job started matches
            // the lord's current position; false means no avatar or nothing in range.
            if (rig?.Lord == null) { return false; }
            // Сначала осматриваемся, потом работаем.
            Look(world, rig.Lord.transform.position);
            if (_near == Job.None) { return false; }
            Start(rig.Lord);
            return true;
        }

        public void Update(WorldView world, CameraRig rig)
        {
            var lord = rig != null ? rig.Lord : null;
            // Leaving lord view stops any job with an empty message, so Stop still records the
            // work but says nothing.
            if (lord == null || rig.Mode != ViewMode.Lord || world?.Land == null)
            {
                if (_doing != Job.None) { Stop(lord, ""); }
                _box.style.display = DisplayStyle.None;
                return;
            }

            // No rescans while working, so _site and _target stay fixed for the running job.
            if (_doing == Job.None && Time.unscaledTime >= _nextLook)
            {
                _nextLook = Time.unscaledTime + 0.25f;
                Look(world, lord.transform.position);
            }

            var kb = Keyboard.current;
            bool e = kb != null && kb.eKey.wasPressedThisFrame;

            // E, шаг или конец работы — закончить.
            if (_doing != Job.None && (e || lord.Moved || !lord.Working))
            {
                // A null message lets Stop build the default summary for the job; because of the
                // else-if, one E press either stops or starts a job, never both.
                Stop(lord, null);
            }
            else if (_doing == Job.None && e && _near != Job.None)
            {
                Start(lord);
            }

            // This also runs in the frame Start was called, so work accrues from that frame on.
            if (_doing != Job.None) { Work(lord); }
            Show();
        }

        private void Look(WorldView world, Vector3 at)
        {
            _near = Job.None;
            var town = Game.Player;
            var layout = world.Town(town);
            // Compared with squared flat distances to avoid a square root: 324 = 18 × 18.
            float best = 324f;   // 18 м до стройки
            foreach (var site in town.Sites)
            {
                // Only sites that report Ready are offered for help.
                if (!site.Ready) { continue; }
                // A site that replaces an existing building is located at that building's plot
                // rather than its own.
                var plot = site.Replaces != null
                    ? layout.PlotOf(site.Replaces, site.Replaces.Def)
                    : layout.PlotOf(site, site.Def);
                float d = (plot - at).Flat().sqrMagnitude;
                // Strict < keeps the closest ready site; on equal distance the earlier one in
                // Sites wins.
                if (d < best) { best = d; _near = Job.Build; _site = site; _target = plot; }
            }
            // A construction site beats trees and trees beat water, searched within 8 and 12
            // respectively.
            if (_near != Job.None) { return; }
            if (world.NearestTree(at, 8f) is { } tree) { _near = Job.Wood; _target = tree; return; }
            if (world.NearestWater(at, 12f) is { } water) { _near = Job.Fish; _target = water; }
        }

        private void Start(LordAvatar lord)
        {
            _doing = _near;
            _gained = 0f;
            lord.StartWork(_target);
        }

        private void Work(LordAvatar lord)
        {
            // Fraction of a game day this frame, e.g. 0.02 s × speed 2 / 10 seconds per day =
            // 0.004 day; a zero speed gives 0, so nothing accrues while paused.
            float day = Time.deltaTime * GameSession.Speeds[Game.SpeedIndex] / GameSession.SecondsPerDay;
            switch (_doing)
            {
                case Job.Build:
                    // The site left the list before this frame, so it was finished without this
                    // frame's help.
                    if (!Game.Player.Sites.Contains(_site))
                    {
                        Stop(lord, "Достроено: " + _site.Def.Name + "!");
                        break;
                    }
                    _gained += LordWork.Build(Game.World, Game.Player, _site, day);
                    // Checked again after Build so a site completed by this very contribution
                    // reports the person-days the lord added.
                    if (!Game.Player.Sites.Contains(_site))
                    {
                        Stop(lord, $"Достроено: {_site.Def.Name}! Вы помогли на " +
                            $"{_gained:0.#} человеко-дня.");
                    }
                    break;
                case Job.Wood:
                    _gained += LordWork.Gather(Game.Player, Resource.Wood, day);
                    break;
                case Job.Fish:
                    _gained += LordWork.Gather(Game.Player, Resource.Fish, day);
                    break;
            }
        }

        private void Stop(LordAvatar lord, string message)
        {
            // StopWork runs even when no job is active; the None check below then skips recording
            // and messages.
            if (lord != null) { lord.StopWork(); }
            var job = _doing;
            _doing = Job.None;
            if (job == Job.None) { return; }

            // Своя работа и её итоги — в трудовом докладе.
            string verb = job == Job.Wood ? "нарубил дерева" : job == Job.Build ? "строил" : "наловил рыбы";
            // The verb and total go into the labour report, whatever happens to the message below.
            LordWork.Record(Game.World, Game.Player, verb, _gained);

            message ??= job == Job.Wood ? $"Вы нарубили дерева: {_gained:0.#}. Оно на складе."
                : job == Job.Build ? $"Вы поработали на стройке: {_gained:0.#} человеко-дня."
                : $"Вы наловили рыбы: {_gained:0.#}. Она на складе.";
            // An empty message silences the report, and totals under 0.05 are not announced unless
            // the site was completed, e.g. 0.03 wood is recorded but not said.
            if (message != "" && (_gained >= 0.05f || message.StartsWith("Достроено")))
            {
                _say(message);
            }
        }

        private void Show()
        {
            var job = _doing != Job.None ? _doing : _near;
            _box.style.display = job == Job.None ? DisplayStyle.None : DisplayStyle.Flex;
            if (job == Job.None) { return; }

            // The bar appears only for building; LaborDone / LaborDays is clamped to 0..1 by
            // SetBar.
            bool building = job == Job.Build && _site != null;
            _bar.style.display = building ? DisplayStyle.Flex : DisplayStyle.None;
            if (building) { UiKit.SetBar(_fill, _site.LaborDone / _site.Def.LaborDays); }

            if (_doing == Job.None)
            {
                _text.text = job == Job.Build ? "E — помочь строить: " + _site.Def.Name
                    : job == Job.Wood ? "E — рубить лес" : "E — ловить рыбу";
                return;
            }
            // A zero speed multiplier means game time is stopped, which the prompt points out.
            bool paused = GameSession.Speeds[Game.SpeedIndex] <= 0f;
            string what = _doing == Job.Build
                ? $"Строите: {_site.Def.Name}, +{_gained:0.0} чел.-дн."
                : _doing == Job.Wood
                    ? $"Рубите лес: +{_gained:0.0} дерева"
                    : $"Ловите рыбу: +{_gained:0.0} рыбы";
            _text.text = what + (paused ? " · время стоит" : "") + " · E или шаг — закончить";
        }
    }
}
