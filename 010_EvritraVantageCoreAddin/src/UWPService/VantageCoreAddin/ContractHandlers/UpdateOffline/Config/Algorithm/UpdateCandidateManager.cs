/*
 * Keeps per-component rollout decisions in a JSON file under the configuration root, at
 * SystemData\UICacheConfig\<appId>\ChoiceCache.json. The constructor loads the file if present,
 * ComponentsSelector reads and replaces per-component dictionaries through GetCandidates and
 * UpdateCandidates, and CacheCandidates writes everything back. Nothing reaches disk until
 * CacheCandidates is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.Vantage.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    public class UpdateCandidateManager
    {
        private readonly string _cachePath;
        /// <summary>
        /// Text last read or written; CacheCandidates compares against it to skip a write that
        /// would change nothing.
        /// </summary>
        private string _currentContent;
        public Dictionary<string, Dictionary<string, UpdateCandidate>> _candidates;

        public UpdateCandidateManager(string appId)
        {
            // A read or parse failure is logged, and the manager keeps the empty dictionary
            // created just before.
            try
            {
                _candidates = new Dictionary<string, Dictionary<string, UpdateCandidate>>();
                _cachePath = Path.Combine(VantageConfigUtil.ConfigurationRoot, "SystemData", "UICacheConfig",
                        appId, "ChoiceCache.json");
                if (File.Exists(_cachePath))
                {
                    _currentContent = File.ReadAllText(_cachePath);
                    _candidates =
                            Serialization<Dictionary<string, Dictionary<string, UpdateCandidate>>>.FromJson(
                                _currentContent);
                }
            }
            catch (Exception ex)
            {
                VantageService.Utilities.LogUtil.Logger.Warn(ex.Message);
            }
        }

        public Dictionary<string, UpdateCandidate> GetCandidates(string componentName)
        {
            // A known name returns the stored dictionary itself, so changes to it alter the cache
            // directly; an unknown name gets a fresh dictionary that is kept only once passed to
            // UpdateCandidates.
            if (_candidates.TryGetValue(componentName, out Dictionary<string, UpdateCandidate> candidates))
            {
                return candidates;
            }
            return new Dictionary<string, UpdateCandidate>();
        }

        public void UpdateCandidates(string componentName, Dictionary<string, UpdateCandidate> candidates)
        {
            _candidates[componentName] = candidates;
        }

        public void CacheCandidates()
        {
            try
            {
                // Any failure while serializing or writing is logged and _currentContent is left
                // unchanged, so the next call tries the write again.
                var content = SerializeUtil.ToIntentedJson(_candidates);
                if (_currentContent != content)
                {
                    File.WriteAllText(_cachePath, content);
                    _currentContent = content;
                }
            }
            catch (Exception ex)
            {
                VantageService.Utilities.LogUtil.Logger.Warn("Failed to cache candidates: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Cached outcome for one candidate: Picked is the last decision and Percent the rollout
    /// percent it was made at, used to redraw only when the offered percent grows.
    /// </summary>
    public class UpdateCandidate:Serialization<UpdateCandidate>
    {
        public string Version { get; set; }
        public string Filter { get; set; }
        public float? Percent { get; set; }

        public bool Picked { get; set; }
    }
}
