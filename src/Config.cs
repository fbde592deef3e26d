/*
 * Supplies the program's settings: the request and assistant addresses are re-read from the
 * environment on every access and fall back to built-in defaults, while the contact number and
 * version are fixed constants.
 */
using System;

namespace SelbeDex
{
    static class Config
    {
        // SELBEDEX_ENDPOINT and SELBEDEX_ASSISTANT_URL, when set, point the program at another service.
        public static string Endpoint { get { return Environment.GetEnvironmentVariable("SELBEDEX_ENDPOINT") ?? "https://support.example/api/request"; } }
        public static string AssistantUrl { get { return Environment.GetEnvironmentVariable("SELBEDEX_ASSISTANT_URL") ?? "https://support.example/assistant"; } }
        public const string AppKey      = "";
        public const bool   IsPublic    = true;
        public const string Phone       = "(555) 010-0142";
        public const string Version     = "1.0.2";
    }
}
