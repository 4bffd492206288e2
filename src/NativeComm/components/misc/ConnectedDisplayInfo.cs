namespace NativeComm.components.misc  {
  using Convert = System.Convert;
  using System.Collections.Generic;

  public class ConnectedDisplayInfo {
    public readonly int width;
    public readonly int height;
    public readonly float refreshRate;
    public readonly string manufacturer;
    public readonly string model;
    public readonly string device;

    /// <summary>
    /// Width and height may arrive as int or long. The refresh rate comes as a string with a
    /// period as its decimal separator, whatever the device's culture.
    /// </summary>
    public ConnectedDisplayInfo(Dictionary<string, object> data) {
      object o = data["w"];
      width = (o is int) ? (int) o : Convert.ToInt32((long) o);
      o = data["h"];
      height = (o is int) ? (int) o : Convert.ToInt32((long) o);
      o = data["r"];
      refreshRate = float.Parse((string) o, System.Globalization.CultureInfo.InvariantCulture);
      manufacturer = (string) data["m"];
      device = (string) data["d"];
      model = (string) data["mo"];
    }

    public override string  ToString() {
      return  width + "x" + height + "@" + refreshRate + ", manufacturer: " + manufacturer + 
        ", model: " + model + ", device: " + device;
    }
  }
}
