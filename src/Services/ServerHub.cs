/*
 * Keeps a process-wide map from server Id to ServerRunner, locked on the dictionary itself, so
 * every caller asking for the same Id shares one runner and its state.
 */
using System.Collections.Generic;
using ELTARO.Models;

namespace ELTARO.Services
{
    /// <summary>每个服务器实例（按 Id）一个 ServerRunner，在程序运行期间一直保留：关闭窗口不会停止服务器。</summary>
    public static class ServerHub
    {
        static readonly Dictionary<string, ServerRunner> Runners = new Dictionary<string, ServerRunner>();

        /// <summary>取得实例的 runner，第一次使用时创建。</summary>
        public static ServerRunner Get(ServerInstance inst)
        {
            lock (Runners)
            {
                ServerRunner r;
                // Keyed only by Id: a later call with another ServerInstance of the same Id
                // returns the existing runner unchanged.
                if (!Runners.TryGetValue(inst.Id, out r))
                {
                    r = new ServerRunner(inst);
                    Runners[inst.Id] = r;
                }
                return r;
            }
        }

        /// <summary>只查找，不创建。</summary>
        public static ServerRunner Peek(string id)
        {
            lock (Runners)
            {
                ServerRunner r;
                // A null id returns null instead of reaching the dictionary.
                return id != null && Runners.TryGetValue(id, out r) ? r : null;
            }
        }

        public static bool IsRunning(ServerInstance inst)
        {
            var r = Peek(inst.Id);
            return r != null && r.IsRunning;
        }

        public static bool AnyRunning
        {
            get
            {
                lock (Runners)
                {
                    foreach (var r in Runners.Values) if (r.IsRunning) return true;
                    return false;
                }
            }
        }

        /// <summary>使用该端口、正在运行的服务器；没有返回 null。</summary>
        public static ServerRunner FindRunning(int port)
        {
            lock (Runners)
            {
                foreach (var r in Runners.Values)
                    if (r.IsRunning && r.Instance != null && r.Instance.Port == port) return r;
                return null;
            }
        }
    }
}
