// Stand-in for BepInEx's BepInEx.Logging (not the real BepInEx): a log source writing through UnityEngine.Debug.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogError(object data) => UnityEngine.Debug.LogError($"[Error  :{sourceName,10}] {data}");
        public void LogWarning(object data) => UnityEngine.Debug.LogWarning($"[Warning:{sourceName,10}] {data}");
        public void LogInfo(object data) => UnityEngine.Debug.Log($"[Info   :{sourceName,10}] {data}");
    }
}
