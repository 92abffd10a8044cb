/*
 * Abstract base whose only constructor is protected, so only subclasses are created.
 */
namespace Snarl50.Objects
{
  public abstract class OxideContent
  {
    protected OxideContent() { }
  }
}
