/*
 * Resolves an action name to an IProductAppAction instance by reflection and caches it. GetAction
 * checks the shared concurrent cache first. It then either loads a type named in actionNameDict
 * from a given assembly in the Bin folder, or probes Bin for an assembly whose name is a prefix of
 * the full class name. The created instance is cached under the action name and reused by later
 * requests.
 */
using Kingdee.BOS.Resource;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Kingdee.K3.PLM.OpenApi.FileService.HandlerHelper
{
    public class PLMFactory
    {
        /// <summary>
        /// 请求的cmd对应得dll名字。用于不支持动态链接的方式加载程序集
        /// </summary>
        public static Dictionary<string, string> actionNameDict = new Dictionary<string, string>();

        /// <summary>
        /// 省部对象缓存池
        /// </summary>
        public static System.Collections.Concurrent.ConcurrentDictionary<string, object> actionClassCachedDict = new ConcurrentDictionary<string, object>();
        
        /// <summary>
        /// plm请求命令对应类
        /// </summary>
        /// <param name="actionName"></param>
        /// <returns></returns>
        public static IProductAppAction GetAction(string actionName)
        {
            //缓存池里面加载
            if (actionClassCachedDict.ContainsKey(actionName))
            {
                // A cached entry that is null or not an IProductAppAction falls through, and the
                // type is loaded again.
                var cachedAction = actionClassCachedDict[actionName] as IProductAppAction;

                if (cachedAction != null)
                {
                    return cachedAction;
                }
            }

            // Path.Combine with a single argument returns it unchanged, so forming "...\Bin"
            // relies on BaseDirectory ending in a separator.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "Bin");
            Type type = null;
            if (actionNameDict.ContainsKey(actionName))
            {
                // Mapped entries have the form "FullClassName,AssemblyName", and the assembly is
                // loaded by file path from Bin\AssemblyName.dll.
                string[] actionStrArr = actionNameDict[actionName].Split(',');
                string vcClassName = actionStrArr[0];
                string assemblyName = path + "\\" + actionStrArr[1] + ".dll";
                Assembly currentAssembly = Assembly.LoadFrom(assemblyName);
                type = currentAssembly.GetType(vcClassName);
            }
            else
            {
                type = GetActionType(path, actionName);
            }
            if (type == null)
            {
                // Reached when neither lookup finds the type.
                throw new Exception("no find " + actionName + " action class");
            }


            IProductAppAction action = Activator.CreateInstance(type) as IProductAppAction;
            // If another request cached this name meanwhile, the update function keeps the
            // existing entry, while this call still returns its own new instance.
            actionClassCachedDict.AddOrUpdate(actionName, action, (key, value) => value);


            return action;


        }

        /// <summary>
        /// 获取请求方法
        /// </summary>
        /// <param name="assemblyFileRootPath">dll文件的根目录</param>
        /// <param name="className">类库名称</param>
        /// <returns></returns>
        public static Type GetActionType(string assemblyFileRootPath, string className)
        {
            Assembly assembly = null;
            List<string> classNameList = className.Split('.').ToList();
            // Tries the longest dot-separated prefix first and works down to the first segment.
            // For example, "A.B.C" checks "A.B.dll" and then "A.dll", and the full name itself is
            // never tried as a file name.
            for (int i = classNameList.Count - 1; i > 0; i--)
            {
                var tmpClassName = string.Join(".", classNameList.GetRange(0, i));
                var dllPath = string.Format("{0}\\{1}.dll", assemblyFileRootPath, tmpClassName);
                if (File.Exists(dllPath))
                {
                    // The file is only checked for existence in the given folder; the assembly
                    // itself is loaded by name, through the runtime's usual probing.
                    assembly = Assembly.Load(tmpClassName);
                    if (assembly != null)
                    {
                        break;
                    }
                }
            }
            if (assembly == null)
            {
                return null;
            }

            // Returns null if the loaded assembly does not contain the class.
            return assembly.GetType(className);
        }


    }
}
