/*
 * Shared state for the pet window's partial class: the hover gesture recognizer and its poll
 * timer, fallback reaction lines keyed by character id and then by reaction, the fields that hand
 * one sprite clip off to the next, and the wheel-spin speed, decay timer and direction.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using ObviZo.Core;

namespace ObviZo
{
    public partial class MainWindow
    {
        // ── Hover gesture polling ──
        private readonly HoverGestureRecognizer _hover = new();
        private DispatcherTimer? _hoverPoll;

        // ── Hardcoded per-character fallback lines (Simplified Chinese only) ──
        private readonly Dictionary<string, Dictionary<string, string[]>> _reactLines = new()
        {
            ["loli"] = new Dictionary<string, string[]>
            {
                ["squish"] = new[] { "小满...不疼...你...不会打小满吗？", "唔...轻点...", "...可以再摸一下吗？" },
                ["hit"] = new[] { "不要打小满...小满会乖的...", "对不起...小满做错什么了吗...", "（缩成一团）..." },
                ["spin"] = new[] { "晕...小满晕了...", "停...停下..." },
                ["sleep"] = new[] { "zzz...妈妈...不要走...", "（蜷缩着，尾巴紧紧卷着毛绒球）" },
                ["tickle"] = new[] { "嘻嘻...痒...不要挠尾巴...", "嗯...好痒...但是...好开心..." },
                ["throw"] = new[] { "啊——！不要丢下小满——！" },
            },
        };

        // ── Clip hand-off state ──
        private AnimState? _lastLoadedState;
        private AnimState _holdNextState;
        /// <summary>
        /// Captured with _holdNextState when the hold starts and passed to TrySetState when the
        /// hold timer fires.
        /// </summary>
        private int _holdVersion;
        /// <summary>
        /// Set once a finished non-looping clip schedules its hand-off, so later frame ticks don't
        /// schedule it again; cleared by a state change or a cancel.
        /// </summary>
        private bool _transitionScheduled;
        private DispatcherTimer? _actionSequenceTimer;

        /// <summary>
        /// Day the daily-cap notice was last shown in this run; empty until then, and emptied again
        /// by the debug clear command.
        /// </summary>
        private string _dailyCapDate = "";

        // ── Wheel spin ──
        private double _spinSpeed;
        private DispatcherTimer? _spinDecay;
        private bool _spinActive;
        /// <summary>
        /// 1 plays frames forward, -1 makes AdvanceFrame step backwards.
        /// </summary>
        private int _spinDirection = 1;
    }
}
