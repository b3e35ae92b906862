using System.Text.Json;
using System.Text.Json.Serialization;

namespace TedarikciPlus.Security;

internal sealed record UpdatePlan(string Id, string Target, string Stage, int ParentPid, SignedEnvelope Release);
