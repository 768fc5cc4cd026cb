/*
 * Lists three kinds of outbound failure, each with an explicit number.
 */
namespace ZaldaRen.CloudExport.Egress;


public enum EgressFailure
{
    Unreachable = 0,
    AuthFailed = 1,
    Invalid = 2,
}
