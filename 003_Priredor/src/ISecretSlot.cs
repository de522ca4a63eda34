/*
 * Describes a slot that stores and returns one secret as raw bytes.
 */
namespace Priredor {
    public interface ISecretSlot {
        byte[] Read();
        void Write(byte[] data);
    }
}
