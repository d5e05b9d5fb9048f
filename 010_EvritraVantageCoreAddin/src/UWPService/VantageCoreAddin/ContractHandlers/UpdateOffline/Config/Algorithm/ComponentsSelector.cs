/*
 * Chooses one version of each named app component for staged rollouts, remembering earlier random
 * choices so a device keeps the same decision between runs. Select takes, per name, a stack of
 * applicable candidates. PickLastValidComponent pops them last-listed first and returns the first
 * one that ShouldUse accepts, updating the per-name decision cache held by UpdateCandidateManager
 * along the way. After all names are handled, Select persists the cache with CacheCandidates;
 * AmILucky turns rollout percentages into a draw from SecuredRandomGenerator.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Utilities;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    public class ComponentsSelector
    {
        /// <summary>
        /// Loaded once per selector from the app's choice cache file and shared by every name in
        /// one Select call.
        /// </summary>
        private readonly UpdateCandidateManager _candidateManager;

        public ComponentsSelector(string appId)
        {
            _candidateManager = new UpdateCandidateManager(appId);
        }

        public List<AppComponent> Select(Dictionary<string, Stack<AppComponent>> newSubscriptions)
        {
            var selected = new List<AppComponent>();
            // we selected last valid later(e.g. 90%, 50%) which is greater than random number.
            foreach (var newSubscription in newSubscriptions)
            {
                var name = newSubscription.Key;
                var compStack = newSubscription.Value;
                var validComponent = PickLastValidComponent(name, compStack);
                // Each dictionary entry adds exactly one component, possibly the empty 0.0.0
                // fallback.
                selected.Add(validComponent);
            }
            _candidateManager.CacheCandidates();
            return selected;
        }

        /// <summary>
        /// Percentages are scaled by 1000 and truncated to ints, so lucky 40 of total 50 becomes
        /// Next(50000) &lt; 40000, an 80% chance; fractions below 0.001 are dropped.
        /// </summary>
        private static bool AmILucky(float luckyNum, float total)
        {
            using (var random = new SecuredRandomGenerator())
            {
                // Get random integer(using random util with better randomness)
                var luckyInt = (int)(luckyNum * 1000);
                var totalInt = (int)(total * 1000);
                return random.Next(totalInt) < luckyInt;
            }
        }

        private AppComponent PickLastValidComponent(string componentName, Stack<AppComponent> componentStack)
        {
            // Ids of every candidate popped in this call; only their cache entries are kept by the
            // purge delegate.
            var evaluatedIds = new List<string>();
            var candidateCache = _candidateManager.GetCandidates(componentName);
            var fileName = string.Empty;
            var fileNameFilled = false;
            // The delegate given to DisposeAction rebuilds this name's cache from only the
            // evaluated ids and stores it with UpdateCandidates, so entries for ids not evaluated
            // in this call are dropped.
            using (new VantageService.Utilities.DisposeAction(delegate
                       {
                           var purgedCandidateCache = new Dictionary<string, UpdateCandidate>();
                           foreach (var evaluatedId in evaluatedIds)
                           {
                               if (candidateCache.TryGetValue(evaluatedId, out UpdateCandidate evaluatedCandidate))
                               {
                                   purgedCandidateCache[evaluatedId] = evaluatedCandidate;
                               }
                           }
                           _candidateManager.UpdateCandidates(componentName, purgedCandidateCache);
                       }))
            {
                while (componentStack.Count > 0)
                {
                    var candidate = componentStack.Pop();
                    if (!fileNameFilled)
                    {
                        // The fallback reuses the file name of the first popped, last-listed
                        // candidate; it stays empty if the stack was empty.
                        fileName = candidate.FileName;
                        fileNameFilled = true;
                    }

                    // The cache key is derived from Filter and Version only, so the same pair
                    // finds its earlier decision.
                    var evaluatedComponentId = CvHelper.GetStringHash(new[]
                    {
                        candidate.Filter,
                        candidate.Version
                    });
                    evaluatedIds.Add(evaluatedComponentId);
                    if (ShouldUse(candidate, candidateCache, evaluatedComponentId))
                    {
                        return candidate;
                    }
                }
            }

            //default strategy is 100%, empty component so that no package will be chosen
            return new AppComponent
            {
                Name = componentName,
                FileName = fileName,
                Version = "0.0.0",
                Percent = 100
            };
        }

        private bool ShouldUse(AppComponent candidate, Dictionary<string, UpdateCandidate> candidateCache, string componentId)
        {
            // Illegal candidates are never picked and get no cache entry, though their id still
            // counts as evaluated.
            if (IsIllegalComponent(candidate))
            {
                VantageService.Utilities.LogUtil.Logger.Warn($"{candidate.Name}: Illegal component or action!!!");
                return false;
            }
            if (!candidateCache.TryGetValue(componentId, out UpdateCandidate evaluatedCandidate))
            {
                // For a new id, ShouldPick(null, candidate) draws with the full candidate percent
                // out of 100 (e.g. 50 gives a 50% chance); the second ShouldPick call below then
                // sees equal percents and keeps that draw.
                evaluatedCandidate = new UpdateCandidate
                {
                    Version = candidate.Version,
                    Filter = candidate.Filter,
                    Percent = candidate.Percent,
                    Picked = ShouldPick(null, candidate),
                };
            }

            // always update percentage
            evaluatedCandidate.Picked = ShouldPick(evaluatedCandidate, candidate);
            candidateCache[componentId] = evaluatedCandidate;
            return evaluatedCandidate.Picked;
        }

        /// <summary>
        /// A cached percent at or above the offered one keeps the cached decision; a higher offered
        /// percent redraws with the increase over what remains and stores the new percent. Example:
        /// cached 50, offered 90 gives AmILucky(40, 50). A null percent counts as 100.
        /// </summary>
        private bool ShouldPick(UpdateCandidate evaluatedCandidate, AppComponent candidate)
        {
            var evaluatedPercent = evaluatedCandidate == null ? 0f : evaluatedCandidate.Percent ?? 100;
            var candidatePercent = candidate.Percent ?? 100;
            if (evaluatedPercent >= candidatePercent)
            {
                return evaluatedCandidate?.Picked ?? false;
            }

            if (evaluatedCandidate != null)
            {
                evaluatedCandidate.Percent = candidate.Percent;
            }
            var luckyPercent = candidatePercent - evaluatedPercent;
            var totalPercent = 100 - evaluatedPercent;
            return AmILucky(luckyPercent, totalPercent);
        }

        private bool IsIllegalComponent(AppComponent component)
        {
            // A null Percent makes all three comparisons false, so it is legal; a partial rollout
            // that sets RollbackFrom is rejected, as are percents outside 0 to 100.
            return (component.Percent < 100 && component.RollbackFrom != null) || component.Percent < 0 || component.Percent > 100;
        }
    }
}
