/*
 * Turns a batch of corridor speed commands into a smoothed set of per-panel speed commands. Smooth
 * takes the available panels of the first command's corridor, ordered by descending Offset, and
 * gives each the lowest speed requested for it, or null when none. It then repeats two passes over
 * that array until a pass changes nothing or 100 passes have run. The first pass spreads speeds
 * toward index 0 in steps of config.SpeedsStep, capped at each panel's maximum displayable speed,
 * and the second lowers isolated peaks. Every panel left with a speed gets one command spanning
 * the earliest start and latest stop of the input.
 */
using Braroro.Elvovia.TC.LCSEngine.Config;
using Braroro.Calvavia.TC.LCSEngine.Controllers;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.DataLayer.LCSEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Calvavia.TC.LCSEngine.BusinessLogic
{
    public class NewCommandsSmoother : ICorridorCommandsSmoother
    {

        private readonly ILCSEngineAgent lcsAgent;
        private readonly ILCSEngineConfig config;
        private readonly IPanelAvailabilityProvider panelAvailabilityProvider;

        public NewCommandsSmoother(ILCSEngineAgent lcsAgent, ILCSEngineConfig config, IPanelAvailabilityProvider panelAvailabilityProvider)
        {
            this.lcsAgent = lcsAgent;
            this.config = config;
            this.panelAvailabilityProvider = panelAvailabilityProvider;
        }

        /// <summary>
        /// True when raising the previous panel would give exactly its maximum displayable speed,
        /// that value already equals the speed being propagated, and the previous panel had no
        /// speed in the input; callers then treat the sequence as starting there and stop extending
        /// it.
        /// </summary>
        private bool IsSequenceStart(int? newPrevSpeed, int? maxPrevSpeed, int? currentSpeed, bool isPrevExplicitCommand)
            => newPrevSpeed == maxPrevSpeed && newPrevSpeed == currentSpeed && !isPrevExplicitCommand;

        public IReadOnlyList<CorridorCommand> Smooth(IEnumerable<CorridorCommand> commands)
        {
            if (commands == null || !commands.Any())
                return new List<CorridorCommand>();

            // Keyed by panel guid; every lookup below takes .Value, so each available panel of the
            // corridor needs a non-null entry.
            var panelMaxSpeeds = lcsAgent.SelectMaxDisplayableLimitSpeedByPanel();

            var result = new List<CorridorCommand>();

            // All output commands share this window: the latest StopTime and the earliest
            // StartTime among the inputs.
            var endDate = commands.OrderBy(c => c.Command.StopTime).Last().Command.StopTime;
            var startDate = commands.OrderBy(c => c.Command.StartTime).First().Command.StartTime;

            var speeds = new List<int?>();

            // Index 0 is the panel with the highest Offset; speeds and result_speeds use the same
            // indices, so speeds keeps the original requests while result_speeds is modified.
            var panels =
                lcsAgent.SelectCorridorPanels().Where(lcs => lcs.CorridorId == commands.First().CorridorId)
                    .OrderByDescending(l => l.Offset)
                    .Where(lcs => panelAvailabilityProvider.PanelAvailableStatus(lcs.PanelGuid.ToString()).IsPanelAvailable)
                    .ToArray();

            foreach (var lcs in panels)
            {
                var cs = commands.Where(p => p.PanelGuid.Equals(lcs.PanelGuid)).Select(c => c.Speed);

                // Several commands for one panel collapse to the lowest speed; null marks a panel
                // with no request.
                var speed = cs.Any() ? cs.Min() : default(int?);

                speeds.Add(speed);
            }

            var result_speeds = speeds.ToArray();

            int n = config.SpeedsStep;

            // Caps the smoothing loop at 100 passes so it ends even if the passes keep changing
            // values.
            var failSafeIndex = 0;
            var failSafeThreshold = 100;

            // In un ciclo, scorriamo l'array e cerchiamo
            for(var isSmooth = false; !isSmooth && failSafeIndex < failSafeThreshold; failSafeIndex++)
            {
                isSmooth = true;

                // From each non-null speed at i, walks toward index 0, setting each earlier panel
                // that is null or more than n above its successor to min(successor + n, panel
                // max). Example with n = 20, max 130 everywhere and [null, null, 60]: index 1
                // becomes 80, index 0 becomes 100, and the next pass changes nothing.
                for (var i = 1; i < result_speeds.Length; i++)
                {
                    if (result_speeds[i] != null)
                    {
                        for (var j = 1; j <= i; j++)
                        {
                            // index precedente
                            var indexToChange = i - j + 1;
                            var indexToRead = i - j;

                            // Value cannot fail here: at j = 1 this is index i, checked non-null,
                            // and each later step reads an index that was either just assigned or
                            // left alone because it was non-null and within n of its successor.
                            var speedOnPanelToChange = result_speeds[indexToChange].Value;
                            var speedOnPanelToRead = result_speeds[indexToRead];

                            if (speedOnPanelToRead == null ||
                                speedOnPanelToRead > speedOnPanelToChange + n
                            )
                            {
                                // Controllo se la velocità sul pannello precedente è in condizione di guidare il traffico
                                var newPrevSpeed = Math.Min(speedOnPanelToChange + n, panelMaxSpeeds[panels[indexToRead].PanelGuid].Value);
                                var maxPrevSpeed = panelMaxSpeeds[panels[indexToRead].PanelGuid].Value;
                                var currentSpeed = result_speeds[indexToChange];
                                var isPrevExplicitCommand = speeds[indexToRead] != null;

                                // Example with n = 20: a successor at 130 and an unrequested
                                // previous panel with max 130 give min(150, 130) = 130, equal to
                                // both, so propagation stops and the previous panel keeps its
                                // value.
                                if (IsSequenceStart(newPrevSpeed, maxPrevSpeed, currentSpeed , isPrevExplicitCommand))
                                    break;

                                result_speeds[indexToRead] = Math.Min(
                                    speedOnPanelToChange + n,
                                    panelMaxSpeeds[panels[indexToRead].PanelGuid].Value
                                );
                                // Any change forces another full pass.
                                isSmooth = false;
                            }
                        }
                    }
                }

                // Passo 2: In un ciclo scorriamo l'array e cerchiamo il valore "speed" attuale maggiore sia del valore "speed" precedente che del valore "speed" seguente per abbassarlo al maggiore dei due
                for (var i = 1; i < result_speeds.Length - 1; i++)
                {
                    var currentSpeed = result_speeds[i];
                    var prevSpeed = result_speeds[i - 1];
                    var nextSpeed = result_speeds[i + 1];

                    // Ties with either neighbour do not count as a peak, so plateaus are left as
                    // they are.
                    if (currentSpeed != null && prevSpeed != null && nextSpeed != null &&
                        currentSpeed > prevSpeed && currentSpeed > nextSpeed
                    )
                    {
                        result_speeds[i] = Math.Max(nextSpeed.Value, prevSpeed.Value);

                        // Controlla la correttezza del valore appena modificato

                        // Controllo se la velocità sul pannello precedente è in condizione di guidare il traffico
                        var newPrevSpeed = prevSpeed;
                        var maxPrevSpeed = panelMaxSpeeds[panels[i - 1].PanelGuid].Value;
                        var currSpeed = result_speeds[i];
                        var isPrevExplicitCommand = speeds[i - 1] != null;

                        // When the lowered speed now equals the previous panel's speed, which is
                        // that panel's maximum, and the previous panel was not requested in the
                        // input, the previous panel is cleared so no command is sent to it.
                        if (IsSequenceStart(newPrevSpeed, maxPrevSpeed, currSpeed, isPrevExplicitCommand))
                        {
                            result_speeds[i - 1] = null;
                        }
                        isSmooth = false;
                    }
                }
            }

            // Ora possiamo costruire il set di comandi da lanciare sul pannello
            for (var ri = 0; ri < result_speeds.Length; ri++)
            {
                // Panels still null after smoothing, never reached by propagation or cleared by
                // the peak pass, get no command.
                if (result_speeds[ri] != null)
                {
                    var panel = panels[ri];
                    // Identity fields come from the panel, the receive time from Clock.Now, and
                    // the start and stop from the shared window.
                    result.Add(new CorridorCommand
                    {
                        CorridorId = panel.CorridorId,
                        PanelGuid = panel.PanelGuid,
                        PanelId = panel.PanelId,
                        ReceiveTimestampUTC = Clock.Now,
                        StartTime = startDate,
                        StopTime = endDate,
                        Speed = result_speeds[ri].Value
                    });
                }
            }

            return result;
        }
    }
}
