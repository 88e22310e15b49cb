/*
 * Turns a byte stream into messages with a four-state parser that is fed one byte at a time. A
 * message starts with A followed by T, its fields are split on spaces, and a carriage return ends
 * it and raises a NewMessage event carrying a PCCMessage built from the collected fields. A line
 * that does not open with AT is skipped up to its carriage return. The state is kept in the
 * instance between calls, so one message can arrive over several reads.
 */
namespace OperaServiceLibrary.NordaRex
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using WelsaLor;

    public class PCCMessageReader : IMessageReader
    {
        const char A = 'A', T = 'T', CR = '\r', LF = '\n', FIELDSEP = ' ';

        public enum PCCReadState {
            /// <summary>
            /// wait_a and wait_t match the AT marker, wait_cr collects fields, and wait_cr_skip
            /// discards the rest of an unwanted line.
            /// </summary>
            wait_a, wait_t, wait_cr, wait_cr_skip
        };
        PCCReadState state = PCCReadState.wait_a;

        List<string> fields = new List<string>();
        StringBuilder field = new StringBuilder();

        #region IMessageReader Members

        public event ISLMessageEventHandler EventReceived;

        public bool IsMidMessage
        {
            get
            {
                return state != PCCReadState.wait_a;
            }
        }

        private void RaiseEventType(ISLMessageEventType t)
        {
            OnEventReceived(this, new ISLMessageEventArgs(t));
        }
        private void RaiseNewMessage(IStreamMessage m)
        {
            OnEventReceived(this, new ISLMessageEventArgs(ISLMessageEventType.NewMessage, m));
        }

        private void OnEventReceived(object sender, ISLMessageEventArgs e)
        {
            // The delegate is copied before the null check, so a handler removed meanwhile cannot
            // lead to a call through null.
            ISLMessageEventHandler evh = EventReceived;
            if (evh != null)
                evh(sender, e);
        }

        public void PumpEndRead(IMessageStream ms, IAsyncResult iar, byte[] buffer, int offset)
        {
            int rd = ms.Stream.EndRead(iar);
            PumpData(ms, buffer, offset, rd);
        }

        public void PumpData(IMessageStream ms, byte[] buffer, int offset, int length)
        {
            // A zero-byte read means the peer closed the stream; any partial message is not turned
            // into a message.
            if (length == 0)
            {
                //Termination received
                OnEventReceived(this, new ISLMessageEventArgs(ISLMessageEventType.StreamClosed));
                return;
            }
            int p = offset;
            while (length > 0)
            {
                // Each byte is cast straight to a char, which matches the ASCII encoding used when
                // sending.
                Pump((char)buffer[p]);
                ++p;
                --length;
            }
        }

        public PCCReadState ReadState
        {
            get { return state; }
        }

        void Pump(char c)
        {
            switch (state)
            {
                case PCCReadState.wait_a:
                    if (c == A)
                        state = PCCReadState.wait_t;
                    else if (c != LF)
                        state = PCCReadState.wait_cr_skip;
                    break;
                case PCCReadState.wait_t:
                    if (c == T)
                    {
                        fields.Clear();
                        field.Length = 0;
                        state = PCCReadState.wait_cr;
                    }
                    else
                        state = PCCReadState.wait_cr_skip;
                    break;
                case PCCReadState.wait_cr_skip:
                    if (c == CR)
                        state = PCCReadState.wait_a;
                    break;
                case PCCReadState.wait_cr:
                    // Consecutive spaces add no empty field, but a lone "*" placeholder is added
                    // as an empty string, so field positions are kept only where the sender wrote
                    // "*".
                    if (c == FIELDSEP || c == CR)
                    {
                        if (field.Length > 0)
                        {
                            if (field.Length == 1 && field[0] == '*')
                                field.Length = 0;
                            fields.Add(field.ToString());
                            field.Length = 0;
                        }
                        if (c == CR)
                        {
                            if (field.Length == 1 && field[0] == '*')
                                field.Length = 0;
                            // For "AT x y\r" this gives the fields x, y and a final empty string,
                            // because the last field was added and cleared just above.
                            fields.Add(field.ToString());
                            state = PCCReadState.wait_a;
                            PCCMessage pccm = new PCCMessage(fields.ToArray());
                            RaiseNewMessage(pccm);
                        }
                    }
                    else
                    {
                        // Reverses the sender's space-to-underscore encoding, so a literal
                        // underscore cannot arrive in a field.
                        if (c == '_') c = FIELDSEP; //space encoded as underscore in transmission format
                        field.Append(c);
                    }
                    break;
            }
        }

        #endregion
    }
}
