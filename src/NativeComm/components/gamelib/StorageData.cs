/*
 * Carries the result of a storage operation: the string data, a success flag, the user id and an
 * index, all fixed at construction.
 */
namespace NativeComm.components.gamelib {
  public class StorageData {
    public readonly string sData;
    public readonly bool isOK;
    public readonly string userId;
    public readonly int index;

    public StorageData(string sData, bool isOK, string userId, int index) {
      this.sData = sData;
      this.isOK = isOK;
      this.userId = userId;
      this.index = index;
    }
  }
}
