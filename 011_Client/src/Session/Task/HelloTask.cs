/*
 * Task whose whole work is one HelloProcess. PreTask and PostTask do nothing, so it only runs that
 * process through the common Task flow.
 */
using System.Collections;
using Tvsu.Engine.Process;

namespace Tvsu.Engine.Task
{
    public class HelloTask : Task
    {
        private const string NAME = "HelloTask";

        public HelloTask()
            : base()
        {
            ProcessList = new ArrayList();
            HelloProcess hello = new HelloProcess();
            ProcessList.Add(hello);
        }
        public override string Name
        {
            get
            {
                return NAME;
            }
        }

        public override void PreTask()
        {
        }

        public override void PostTask()
        {
        }
    }
}
