namespace ZentaRex
{
    internal class Interval
    {
        public uint Value { get; set; }
        public string Text { get; set; }
    }

    // Структура запроса в буфере: строка с командой и таймаутом
    public class SerialRequest
    {
        public enum RequestState { Idle, Runing, Complete, Timeout };

        public string command { get; set; }
        public string arg { get; set; }
        /// <summary>
        /// Counted in 10 ms polling steps by the sender thread, which decrements it in place. The
        /// state turns Timeout when the count ran out before the answer came.
        /// </summary>
        public uint timeout { get; set; }
        public RequestState state { get; set; }
        public CommandHandler handler { get; set; }

        public SerialRequest(string Command, string Arg, CommandHandler Handler)
        {
            command = Command;
            arg = Arg;
            // Default of 100 steps allows about one second for an answer.
            timeout = 100;
            handler = Handler;
            state = RequestState.Idle;
        }

        public SerialRequest(string Command, string Arg, uint Timeout, CommandHandler Handler)
        {
            command = Command;
            arg = Arg;
            timeout = Timeout;
            handler = Handler;
            state = RequestState.Idle;
        }
    }
}
