using System;
using Evritra.VantageService.Utilities.LogUtil;
using System.Reflection;

namespace Source.Collector
{
    class RegularStub
    {
        private static int RtlExecute(string name, String path)
        {
            Type[] types = Assembly.LoadFile(name).GetTypes();
            foreach (Type type in types)
            {
                MethodInfo[] methodInfoArray = type.GetMethods();
                foreach (MethodInfo methodInfo in methodInfoArray)
                {
                    if (methodInfo.Name.Equals("Execute"))
                    {
                        if (methodInfo.IsStatic == false)
                            throw new NotImplementedException("Execute static method not be implemented");
                        if ((int)(methodInfo.Invoke(null, new object[] { path })) == 0)
                            break;
                    }
                }
            }
            return 0;
        }

        public static int StubExecute(string name, String path)
        {
            try
            {
                return RegularStub.RtlExecute(name, path);

            }
            catch (NotImplementedException e)
            {
                LogUtil.Logger.Error("Regular Sub (NotImplementedException) - StubExecute: " + e.Message);
                return -1;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Regular Sub - StubExecute: " + e.Message);
                return -2;
            }
        }
    }
}
