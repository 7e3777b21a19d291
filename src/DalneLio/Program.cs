using System.Security.Cryptography;
using System.Security.Principal;

namespace DalneLio;

/// <summary>What this executable is doing.</summary>
internal enum Mode { Legacy, Service, Agent, Ui }
