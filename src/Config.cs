using System;

namespace SelbeDex
{
    static class Config
    {
        public const string Endpoint    = "https://support.example/api/request";
        public const string AssistantUrl = "https://support.example/assistant";
        public const string AppKey      = "";
        public const bool   IsPublic    = true;
        public const string Phone       = "(555) 010-0142";
        public const string Version     = "1.0.2";
    }
}
