using System;
using System.Collections;
using System.IO;
using System.Reflection;
using LanlaNor.FileManagerTwoPointOne;
using Xunit;

namespace LanlaNor.Tests.FileManager
{
    public class ActionDataSetTests
    {
        // Gives every public field of a row (and of nested rows) its own value, so a field read
        // back in another field's place shows.
        static int next;
        static void Fill(object o)
        {
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                Type t = f.FieldType;
                next++;
                if (t == typeof(int)) f.SetValue(o, next);
                else if (t == typeof(float)) f.SetValue(o, next + 0.5f);
                else if (t == typeof(bool)) f.SetValue(o, next % 2 == 0);
                else if (t == typeof(string)) f.SetValue(o, "s" + next + "名");
                else if (t == typeof(byte[])) f.SetValue(o, new byte[] { (byte)next, 7 });
                else if (t == typeof(LanlaNor.FileManager.ReferenceVector3)) f.SetValue(o, new LanlaNor.FileManager.ReferenceVector3(next, 2, 3));
                else if (t.IsArray)
                {
                    Array rows = Array.CreateInstance(t.GetElementType(), 2);
                    for (int i = 0; i < rows.Length; i++) { object r = Activator.CreateInstance(t.GetElementType()); Fill(r); rows.SetValue(r, i); }
                    f.SetValue(o, rows);
                }
                else if (t.IsClass && t.GetConstructor(Type.EmptyTypes) != null)
                {
                    object r = Activator.CreateInstance(t); Fill(r); f.SetValue(o, r);
                }
            }
        }

        static void AssertSame(object expected, object actual, string path)
        {
            if (expected == null || actual == null) { Assert.True(expected == actual, path); return; }
            Type t = expected.GetType();
            if (t.IsPrimitive || t == typeof(string)) { Assert.True(expected.Equals(actual), path + ": " + expected + " != " + actual); return; }
            if (expected is IList)
            {
                IList e = (IList)expected, a = (IList)actual;
                Assert.True(e.Count == a.Count, path + ".Count");
                for (int i = 0; i < e.Count; i++) AssertSame(e[i], a[i], path + "[" + i + "]");
                return;
            }
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                AssertSame(f.GetValue(expected), f.GetValue(actual), path + "." + f.Name);
        }

        [Fact]
        public void ActionDataSetWrittenToFileReadsBackFieldForField()
        {
            ActionDataSet written = new ActionDataSet();
            Fill(written);
            written.frameStepTable.rows[1].attachingInfo = null;
            written.pinFrameStepTable.rows = null;
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ani");
            try
            {
                written.WriteToFile(path);
                ActionDataSet read = new ActionDataSet();
                read.ReadFromFile(path);
                AssertSame(written, read, "ActionDataSet");
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void ActionDataSetWithWrongChunkCodeIsRefused()
        {
            Assert.Throws<Exception>(() => new ActionDataSet().Read(new MemoryStream(new byte[] { 0x20, 0x40, 6, 0, 0, 0 })));
        }

    }
}
