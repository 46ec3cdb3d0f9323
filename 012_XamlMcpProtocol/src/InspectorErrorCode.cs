/*
 * Numeric codes 1001 to 1013, each assigned explicitly so that reordering members leaves the
 * values unchanged.
 */
namespace XamlMcp.Protocol;

public enum InspectorErrorCode
{
    StaleSnapshot = 1001,
    StaleNode = 1002,
    AppUnresponsive = 1003,
    OutcomeIndeterminate = 1004,
    TooLarge = 1005,
    NotSettable = 1006,
    CannotExecute = 1007,
    AmbiguousCommand = 1008,
    Unauthenticated = 1009,
    InvalidQuery = 1010,
    MethodNotFound = 1011,
    UnsupportedCapability = 1012,
    InvalidParams = 1013
}
