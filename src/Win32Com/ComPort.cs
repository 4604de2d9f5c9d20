/*
 * Serial port contract: open by name, read, write, close, report name.
 */
namespace Win32Com {
    public interface ComPort {

        bool Open(string name);
        int Read(byte[] data, int length);
        int Write(byte[] data, int length);
        void Close();
        string GetName();

    }

}
