// Stand-in for the ServiceRegister package, which no registry here serves: the host only imports
// its namespace.
namespace ServiceRegister.Attributes
{
}
