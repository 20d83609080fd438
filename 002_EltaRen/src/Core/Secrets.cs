namespace EltaRen.Core
{
    /// <summary>The user's AI key and model from secrets.ini (<c>ApiKey=</c>, <c>Model=</c>) beside the plug-in.</summary>
    internal static class Secrets
    {
        public static string OpenAiKey { get; private set; } = "";
        public static string OpenAiModel { get; private set; } = "gpt-4o-mini";

        /// <summary>True when an API key is set.</summary>
        public static bool IsConfigured => !string.IsNullOrWhiteSpace(OpenAiKey);

        /// <summary>Reads secrets.ini under <paramref name="root"/>; a missing file leaves AI features off.</summary>
        public static void Load(string root)
        {
            var v = Config.ReadIni(System.IO.Path.Combine(root ?? "", "secrets.ini"));
            if (v != null && v.TryGetValue("ApiKey", out var key)) OpenAiKey = key ?? "";
            if (v != null && v.TryGetValue("Model", out var model) && !string.IsNullOrWhiteSpace(model)) OpenAiModel = model;
            Log.Info("Secrets: AI " + (IsConfigured ? "configured (model " + OpenAiModel + ")." : "not configured — set ApiKey in secrets.ini."));
        }
    }
}
