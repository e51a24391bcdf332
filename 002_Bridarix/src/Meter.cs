/*
 * Meter adds up stopwatch time over Start/Stop pairs and adds each Stop's count to a running
 * total. CallStack.Trace lists the method names of the frames calling it.
 */
using System.Diagnostics;
using System.Windows;

public class Meter
{
    private Stopwatch _sw;
    private double _counter;
    private uint _stopCount;

    public Meter()
    {
        _sw = new Stopwatch();
        _counter = 0.0;
        _stopCount = 0;
    }

    public void Start()
    {
        _sw.Start();
    }

    public void Stop(int count)
    {
        _sw.Stop();
        _counter += count;
        _stopCount++;
    }

    public void Reset()
    {
        _sw.Reset();
        _counter = 0.0;
        _stopCount = 0;
    }

    public double Speed
    {
        get
        {
            // Milliseconds per counted item times 1000, that is microseconds per item. 500 ms over
            // 250 items gives 2000. The result is 0 when nothing was counted.
            if (_counter == 0.0)
                return 0.0;
            else
                return (_sw.ElapsedMilliseconds / _counter) * 1000.0;
        }
    }

    public long TotalTime
    { get { return _sw.ElapsedMilliseconds; } }

    public uint Count
    { get { return _stopCount; } }
}

public class CallStack
{
    public static string Trace
    {
        get
        {
            string s = "";
            StackTrace st = new StackTrace();
            StackFrame[] sfs = st.GetFrames();
            // Index 1 skips the getter's own frame, and the Substring removes the leading
            // separator.
            for (int i = 1; i < sfs.Length; i++)
            {
                s += " - " + sfs[i].GetMethod().Name;
            }
            return s.Substring(" - ".Length);
        }
    }
}
