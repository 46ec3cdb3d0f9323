/*
 * Closed set of four project templates; Blank is first, so it is the default value.
 */
namespace Elvoro.AppDomain.Project;

public enum ProjectTemplate
{
    Blank,
    Novel,
    Screenplay,
    Rpg,
}
