using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telrevex.XmlPackageProcessor;
using Tvsu.Egather;
using Tvsu.Util.Log;

namespace Tvsu.Gur
{
    /// <summary>
    /// With DebugEnable = YES, GUR2 shows how a descriptor's rules evaluated: the debugger reads the descriptor into a
    /// tree (the descriptor, its DetectInstall / Dependencies / DetectVersion / SeverityOverride and their rules),
    /// evaluates each rule of a part on the egather data and logs the part's tree with each rule's result.
    /// </summary>
    public class GurDebugger
    {
        private static TvsuLogger logger = TvsuLogger.Instance;

        /// <summary>
        /// The descriptor's node; its sons are the descriptor's parts.
        /// </summary>
        public GurNode root = new GurNode("Descriptor", null);

        public GurDebugger(EgatherParser parser)
        {
            Parser = parser;
        }

        /// <summary>
        /// The egather data the rules are evaluated on.
        /// </summary>
        public EgatherParser Parser { get; set; }

        /// <summary>
        /// Reads the descriptor (a path, or a file name in the current directory) into the tree.
        /// </summary>
        public void Start(string descriptorFile)
        {
            root = new GurNode(Path.GetFileName(descriptorFile), null);
            try
            {
                PackageElement package;
                using (PackageProcessor processor = new PackageProcessor())
                using (FileStream stream = File.OpenRead(descriptorFile))
                {
                    processor.File = descriptorFile;
                    processor.LoadFromFile(stream);
                    package = processor.Package;
                }
                AddPart(package.DetectInstall == null ? null : package.DetectInstall.Rule, "DetectInstall");
                AddPart(package.Dependencies == null ? null : package.Dependencies.Rule, "Dependencies");
                if (package.DetectVersion != null)
                {
                    root.AddSon(new GurNode("DetectVersion", null));
                }
                AddPart(package.SeverityOverride == null ? null : package.SeverityOverride.Rule, "SeverityOverride");
            }
            catch (Exception e)
            {
                logger.Warning("GurDebugger could not read the descriptor " + descriptorFile, e);
            }
        }

        /// <summary>
        /// Evaluates the rules under a node (a part of the descriptor), leaving each one's result in it.
        /// </summary>
        public void EvaluateNode(GurNode node, bool compatiblePackage)
        {
            LogIt("Evaluating " + node.Id + " of " + root.Id + (compatiblePackage ? " (compatible package)" : string.Empty));
            DetectionMethodEvaluator evaluator = new DetectionMethodEvaluator(new EgatherDetectionMethods(Parser));
            foreach (GurNode son in node.GetSons())
            {
                Evaluate(son, evaluator);
            }
        }

        public void LogIt(string text)
        {
            logger.Info("[GurDebugger] " + text);
        }

        private void AddPart(IRule rule, string id)
        {
            if (rule != null)
            {
                GurNode part = new GurNode(id, null);
                part.AddSon(Build(rule));
                root.AddSon(part);
            }
        }

        private static GurNode Build(IRule rule)
        {
            GurNode node = new GurNode(rule.ElementName, rule);
            for (int i = 0; i < rule.Rules.Count; i++)
            {
                node.AddSon(Build(rule.Rules[i]));
            }
            return node;
        }

        private static bool Evaluate(GurNode node, DetectionMethodEvaluator evaluator)
        {
            bool result;
            try
            {
                switch (node.Rule.RuleType)
                {
                    case RuleType.And:
                        result = true;
                        foreach (GurNode son in node.GetSons())
                        {
                            result &= Evaluate(son, evaluator);
                        }
                        break;
                    case RuleType.Or:
                        result = false;
                        foreach (GurNode son in node.GetSons())
                        {
                            result |= Evaluate(son, evaluator);
                        }
                        break;
                    case RuleType.Not:
                        result = false;
                        foreach (GurNode son in node.GetSons())
                        {
                            result |= !Evaluate(son, evaluator);
                        }
                        break;
                    default:
                        bool isInboxDriver = false;
                        string matchedHardwareId = string.Empty;
                        result = evaluator.EvalDetectionMethod(node.Rule, false, ref isInboxDriver, ref matchedHardwareId);
                        break;
                }
                node.Eval = result.ToString();
            }
            catch (Exception e)
            {
                result = false;
                node.Eval = "error: " + e.Message;
            }
            node.Status = result;
            return result;
        }
    }

    /// <summary>
    /// A node of the debugger's tree: a descriptor part or a rule, with its result.
    /// </summary>
    public class GurNode
    {
        private List<GurNode> sons = new List<GurNode>();

        public GurNode(string id, IRule rule)
        {
            Id = id;
            Rule = rule;
            Eval = string.Empty;
        }

        public string Id { get; set; }

        public IRule Rule { get; private set; }

        public bool Status { get; set; }

        public string Eval { get; set; }

        public GurNode[] GetSons()
        {
            return sons.ToArray();
        }

        public void AddSon(GurNode son)
        {
            sons.Add(son);
        }

        /// <summary>
        /// The node and the nodes under it, one a line, each indented by its depth.
        /// </summary>
        public string SonsString(int level, int indent)
        {
            StringBuilder text = new StringBuilder();
            text.Append(new string(' ', level * indent)).Append("-").Append(Id);
            if (Rule is DetectionMethodElement)
            {
                text.Append(" ").Append(Rule.ToString().Trim());
            }
            text.Append(" = ").Append(Eval).Append(System.Environment.NewLine);
            foreach (GurNode son in sons)
            {
                text.Append(son.SonsString(level + 1, indent));
            }
            return text.ToString();
        }
    }
}
