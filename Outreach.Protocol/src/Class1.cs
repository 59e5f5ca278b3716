/*
 * Declares an empty public class that has no members or behaviour.
 */
namespace Outreach.Protocol;

public class Class1
{
}
