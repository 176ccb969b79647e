/*
 * Four resume outcomes; Ready is zero, the others are non-Ready outcomes.
 */
namespace Sic.Core.Sessions;

public enum ResumeVerdict
{
    Ready = 0,
    SourceMissing = 1,
    SessionMissing = 2,
    IdentityChanged = 3,
}
