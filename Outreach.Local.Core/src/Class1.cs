/*
 * Declares a public class in the core namespace that has no members.
 */
namespace Outreach.Local.Core;

public class Class1
{
}
