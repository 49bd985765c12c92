// Stand-in for Windows pipe access control (PipeSecurity, PipeAccessRule, SecurityIdentifier,
// NamedPipeServerStreamAcl, which need Windows ACLs): internal copies linked as source into the
// service. There are no ACLs here: the rules are kept, and Create makes a plain
// NamedPipeServerStream.
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.Security.Principal
{
    internal sealed class SecurityIdentifier
    {
        public SecurityIdentifier(WellKnownSidType sidType, SecurityIdentifier domainSid)
        {
            SidType = sidType;
        }

        public WellKnownSidType SidType { get; }
    }
}

namespace System.IO.Pipes
{
    internal sealed class PipeAccessRule
    {
        public PipeAccessRule(SecurityIdentifier identity, PipeAccessRights rights, AccessControlType type)
        {
            Identity = identity;
            Rights = rights;
            Type = type;
        }

        public SecurityIdentifier Identity { get; }
        public PipeAccessRights Rights { get; }
        public AccessControlType Type { get; }
    }

    internal sealed class PipeSecurity
    {
        public List<PipeAccessRule> Rules { get; } = new List<PipeAccessRule>();

        public void AddAccessRule(PipeAccessRule rule) => Rules.Add(rule);
    }

    internal static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
        {
            return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        }
    }
}
