/*
 * Holds two untyped values, When and Then. They can be reached through properties, explicit get
 * and set methods, or a two-argument constructor, all backed by the same two fields.
 * ContentProperty sends XAML element content to Then, so When is the value set as an attribute.
 */
using System.Windows.Markup;

namespace TriggerActions
{
  [ContentProperty("Then")]
  public class WhenThenPair
  {
    private object when;
    private object then;

    public object When { get => this.when; set => this.when = value; }

    public object Then { get => this.then; set => this.then = value; }

    [System.Runtime.CompilerServices.SpecialName]
    public object GetWhen() => this.when;

    [System.Runtime.CompilerServices.SpecialName]
    public void SetWhen(object value) => this.when = value;

    [System.Runtime.CompilerServices.SpecialName]
    public object GetThen() => this.then;

    [System.Runtime.CompilerServices.SpecialName]
    public void SetThen(object value) => this.then = value;

    public WhenThenPair()
    {
    }

    /// <summary>
    /// The arguments come in the order when, then; the assignment order inside has no effect.
    /// </summary>
    public WhenThenPair(object w, object t)
    {
      this.then = t;
      this.when = w;
    }

    public override string ToString()
    {
      // A null value prints as empty, because ?. yields null and string.Format writes nothing for
      // it, e.g. "When=; Then=5".
      return string.Format("When={0}; Then={1}", this.GetWhen()?.ToString(), this.GetThen()?.ToString());
    }
  }
}
