/*
 * Declares an empty public class with no members.
 */
using System.Collections.Concurrent;
using Nito.AsyncEx;

namespace CyneVik;

public class InterceptorProxyClass
{
}
