// The namespace FKCopy.cs opens (using FK_Common); nothing in it is called.
namespace FK_Common
{
}
