/*
 * Counts passed and total checks for a named test group and prints results to the console. test,
 * pass and fail each add one check. A failure prints the calling source line taken from the stack.
 * add folds a child group's counts into this one after printing the child's own line. printSummary
 * prints the running totals under a separator.
 */
using System;
using System.Diagnostics;

namespace SelnoRa.Framework
{
    public class TestResult
    {
        // VStudio "Test Run" does not seem to be able to capture Trace/Console output so
        // this is my kludge/replacement for the ISA Unit Testing technique.
        //
        // Usage
        //   TestResult res = new TestResult("name");
        //   res.test(0 == 1); // bool 
        //   res.test(0 == 1, String reason);
        //   res.fail() // unconditional
        //   res.add("next results");
        //   printSummary(); // prints "name: 50 / 90 = 55%"

        public TestResult(String name) : this(name, 0, 0)
        {
        }

        /// <summary>
        /// Starting counts can be supplied, for example to carry totals over from an earlier run.
        /// </summary>
        public TestResult(String name, int passCount, int testCount)
        {
            _name = name;
            _passCount = passCount;
            _testCount = testCount;
        }

        public void add(TestResult result)
        {
            // The child's line is printed before its counts are merged, so its own figures appear
            // in the output.
            result.printCounts();

            _passCount += result._passCount;
            _testCount += result._testCount;
        }

        public void test(bool outcome)
        {
            ++_testCount;
            if (outcome)
                ++_passCount;
            else
                printFail("");
        }

        /// <summary>
        /// Counts the check, then prints str only when outcome is false.
        /// </summary>
        public void test(bool outcome, String str)
        {
            ++_testCount;
            if (outcome)
                ++_passCount;
            else
                printFail(str);
        }
        
        public void pass()
        {
            ++_passCount;
            ++_testCount;
        }

        public void fail()
        {
            ++_testCount;
            printFail("");
        }

        public void fail(String str)
        {
            ++_testCount;
            printFail(str);
        }

        private void printFail(String str)
        {
            // Frame 2 skips printFail and the test or fail method that called it, which leaves the
            // test code's frame. Line numbers need debug symbols; without them GetFileLineNumber
            // returns 0.
            StackTrace stackTrace = new StackTrace(new StackFrame(2, true));
            int lineNum = stackTrace.GetFrame(0).GetFileLineNumber();

            Console.WriteLine(" FAIL {0}: {1}", lineNum, str);
        }

        public void printSummary()
        {
            Console.WriteLine("---------------------------");
            printCounts();
        }

        private void printCounts()
        {
            // The percentage uses integer division and is truncated. For example, 2 of 3 gives 200
            // / 3 = 66. A group with no checks prints "0 / 0" and avoids dividing by zero.
            if (0 != _testCount)
                Console.WriteLine("{0}: {1} / {2} = {3}%", _name, _passCount, _testCount, 100 * _passCount / _testCount);
            else
                Console.WriteLine("{0}: 0 / 0", _name);
        }

        public int passCount { get { return _passCount; } }
        /// <summary>
        /// Derived from the two stored counts, so there is no separate failure counter to keep in
        /// step.
        /// </summary>
        public int failCount { get { return _testCount - _passCount; } }
        public int testCount { get { return _testCount; } }
        public String name { get { return _name; } }

        private int _passCount;
        private int _testCount;
        private String _name;
    }
}
