/*
 * Holds eight independent byte arrays and one boolean behind plain read/write properties with no
 * validation or logic. Assigned arrays are stored by reference, so a caller that later changes an
 * array also changes what these properties return.
 */
#nullable disable
namespace EASendMail;

internal class KeyComponents
{
  /// <summary>
  /// Each array stays null until its setter runs, so readers must handle null.
  /// </summary>
  private byte[] _component1;
  private byte[] _component2;
  private byte[] _component3;
  private byte[] _component4;
  private byte[] _component5;
  private byte[] _component6;
  private byte[] _component7;
  private byte[] _component8;
  private bool _flag;

  public byte[] Component1
  {
    get => this._component1;
    set => this._component1 = value;
  }

  public byte[] Component2
  {
    get => this._component2;
    set => this._component2 = value;
  }

  public byte[] Component3
  {
    get => this._component3;
    set => this._component3 = value;
  }

  public byte[] Component4
  {
    get => this._component4;
    set => this._component4 = value;
  }

  public byte[] Component5
  {
    get => this._component5;
    set => this._component5 = value;
  }

  public byte[] Component6
  {
    get => this._component6;
    set => this._component6 = value;
  }

  public byte[] Component7
  {
    get => this._component7;
    set => this._component7 = value;
  }

  public byte[] Component8
  {
    get => this._component8;
    set => this._component8 = value;
  }

  public bool Flag
  {
    get => this._flag;
    set => this._flag = value;
  }
}
