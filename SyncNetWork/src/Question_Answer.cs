/*
 * Holds a table of 500 question-to-answer number pairs, loaded from QA.QA beside the executable,
 * and uses it for a challenge-and-response check keyed by Guid. AddQuestion picks a random
 * question for a Guid, and CheckAnswer later verifies the reply once. AddAnswer and
 * GetAnswer(Guid) store and hand out the expected answer for a question received. GenerateQA
 * writes a new random table file. All lookups are static, so a QuestionAnswer must be constructed
 * before any of them is called.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Net.Sockets;

namespace SyncNetWork
{
    public class QuestionAnswer
    {
        private static Dictionary<UInt64, UInt64> QAMatch;
        private static Dictionary<Guid, UInt64> QuestionList;
        private static Dictionary<Guid, UInt64> AnswerList;
        /// <summary>
        /// Each construction replaces all three static tables. The file must hold at least 8000
        /// bytes, as 500 pairs of two 8-byte values; a missing file is created empty, and the first
        /// read then throws.
        /// </summary>
        public QuestionAnswer()
        {
            QAMatch = new Dictionary<ulong, ulong>();
            QuestionList = new Dictionary<Guid, ulong>();
            AnswerList = new Dictionary<Guid, ulong>();
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            exePath = System.IO.Path.Combine(exePath, "QA.QA");
            using (System.IO.FileStream fileStream = new System.IO.FileStream(exePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Read))
            {
                using (System.IO.BinaryReader br = new System.IO.BinaryReader(fileStream))
                {
                    for (int i = 0; i < 500; i++)
                    {
                        UInt64 Question = br.ReadUInt64();
                        UInt64 Answer = br.ReadUInt64();
                        QAMatch.Add(Question, Answer);
                    }
                }
                fileStream.Close();
            }
        }
        /// <summary>
        /// Returns 0 for a question not in the table.
        /// </summary>
        public static UInt64 GetAnswer(UInt64 question)
        {
            UInt64 answer;
            QAMatch.TryGetValue(question, out answer);
            return answer;
        }
        /// <summary>
        /// The pending question is removed whether or not the answer matches, so a second check for
        /// the same Guid returns false.
        /// </summary>
        public static bool CheckAnswer(Guid _guid,UInt64 _answer)
        {
            bool result = false;
            UInt64 question;
            if (QuestionList.TryGetValue(_guid, out question))
            {
                QuestionList.Remove(_guid);
                UInt64 answer;
                if (QAMatch.TryGetValue(question, out answer))
                {
                    if (answer == _answer)
                        result = true;
                }
            }
            return result;
        }
        public static UInt64 AddQuestion(Guid guid)
        {
            UInt64 question;
            if (QuestionList.TryGetValue(guid, out question))
            {
                QuestionList.Remove(guid);
            }
            byte[] randomBytes = new byte[4];
            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomBytes);
            }
            // Takes four random bytes modulo the table size. For example, a value of 1234 with 500
            // entries picks index 234.
            int Index = QAMatch.Count > 0 ? (int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)QAMatch.Count) : 0;
            question=QAMatch.ElementAt(Index).Key;
            QuestionList.Add(guid, question);
            return question;
        }
        /// <summary>
        /// Replaces any earlier answer for the Guid; an unknown question stores 0.
        /// </summary>
        public static void AddAnswer(Guid guid, UInt64 question)
        {
            UInt64 answer;
            if (AnswerList.TryGetValue(guid, out answer))
            {
                AnswerList.Remove(guid);
            }
            QAMatch.TryGetValue(question, out answer);
            AnswerList.Add(guid,answer);
        }
        /// <summary>
        /// Hands out the stored answer once and removes it; a Guid with none gets 0.
        /// </summary>
        public static UInt64 GetAnswer(Guid guid)
        {
            UInt64 answer;
            if (AnswerList.TryGetValue(guid, out answer))
            {
                AnswerList.Remove(guid);
            }
            return answer;
        }
    }

    public class GenerateQA
    {
        /// <summary>
        /// Overwrites QA.QA with 500 random Guids of 16 bytes each. The reader above takes them as
        /// 500 pairs, the first eight bytes of each Guid as the question and the last eight as the
        /// answer.
        /// </summary>
        public GenerateQA()
        {
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            exePath = System.IO.Path.Combine(exePath, "QA.QA");
            using (System.IO.FileStream fileStream = new System.IO.FileStream(exePath, System.IO.FileMode.Create))
            {
                using (System.IO.BinaryWriter br = new System.IO.BinaryWriter(fileStream, Encoding.ASCII))
                {
                    for (int i = 0; i < 500; i++)
                    {
                        Guid guid = Guid.NewGuid();
                        byte[] btArr = guid.ToByteArray();
                        br.Write(btArr);
                    }
                }
            }
        }
    }

    public class PinCodeEventArgs : EventArgs
    {
        public Guid Guid { get; private set; } 
        public string PinCode { get; private set; }
        public PinCodeEventArgs(Guid guid, string pinCode)
        {
            Guid = guid;
            PinCode = pinCode;
        }
    }
}
