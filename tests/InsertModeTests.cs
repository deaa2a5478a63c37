/*
 * Checks insert and replace mode by keystrokes written in angle-bracket key names. Each test
 * starts a host on some text, sends keys and compares the buffer, caret, status text or the mode
 * reported by Hub.Get(). Some tests check the mode between key batches.
 */
using garvetia;
using VSHub;
using Xunit;

namespace Tests
{
	// Insert and replace mode
	public sealed class InsertModeTests : HostTest
	{
		[Fact]
		public void TypedTextGoesInAndEscapeReturnsToNormalMode()
		{
			Start("world\n");
			Keys("ihello <Esc>");
			Assert.Equal("hello world\n", Text);
			// Leaving insert moves the caret back one: after "hello " it is at column 6, and Esc
			// puts it on the space at 5.
			Assert.Equal("0,5", Caret);
			Assert.Equal(ViMode.VI_MODE_NORMAL, Hub.Get().GetViMode());
		}

		/// <summary>
		/// A count repeats what was typed when Esc ends the insert. So "3ix" gives "xxx" and "2ox"
		/// gives two new lines.
		/// </summary>
		[Theory]
		[InlineData("ab\n", "ax<Esc>", "axb\n")]
		[InlineData("  ab\n", "$Ix<Esc>", "  xab\n")]
		[InlineData("ab\n", "Ax<Esc>", "abx\n")]
		[InlineData("ab\ncd\n", "jOx<Esc>", "ab\nx\ncd\n")]
		[InlineData("ab\n", "3ix<Esc>", "xxxab\n")]
		[InlineData("ab\n", "2ox<Esc>", "ab\nx\nx\n")]
		[InlineData("ab\ncd\n", "ji<BS><Esc>", "abcd\n")]
		[InlineData("abc\n", "i<Del><Esc>", "bc\n")]
		[InlineData("ab\n", "a<CR><Esc>", "a\nb\n")]
		public void InsertCommandsPutTextWhereTheyShould(string strText, string strKeys, string strResult)
		{
			Start(strText);
			Keys(strKeys);
			Assert.Equal(strResult, Text);
		}

		[Fact]
		public void NewLinesTakeTheIndentationAboveAndOneMoreStepAfterABrace()
		{
			Start("if (x) {\n    foo();\n");
			Keys("jobar();<Esc>");
			Assert.Equal("if (x) {\n    foo();\n    bar();\n", Text);
			Keys("ggA<CR>baz<CR>}<Esc>");
			Assert.Equal("if (x) {\n    baz\n}\n    foo();\n    bar();\n", Text);
		}

		[Fact]
		public void EnterOnAnEmptyIndentLeavesNoBlanksBehind()
		{
			Start("    foo\n");
			Keys("o<Esc>");
			Assert.Equal("    foo\n\n", Text);
		}

		[Fact]
		public void TabInTheIndentationIndentsOneStep()
		{
			Start("ab\n");
			// Trace: Tab at column 0 inserts four spaces. Esc lands on column 3, "l" moves onto
			// the "a", and "a" appends at column 5. Tab there pads with three spaces to column 8
			// before "c".
			Keys("i<Tab><Esc>la<Tab>c<Esc>");
			Assert.Equal("    a   cb\n", Text);
		}

		[Fact]
		public void ReplaceModeOverwritesAndThenAppends()
		{
			Start("abc\n");
			Keys("lRXYZ");
			Assert.Equal("-- REPLACE --", m_qHost.StatusText);
			// The editor's overtype view preference is 1 only while replace mode lasts.
			Assert.Equal(1u, m_qHost.m_qTextManager.m_ViewPrefs.fOvertype);
			Keys("<Esc>");
			Assert.Equal("aXYZ\n", Text);
			Assert.Equal(0u, m_qHost.m_qTextManager.m_ViewPrefs.fOvertype);
		}

		[Fact]
		public void CtrlRInsertsARegister()
		{
			Start("foo\n");
			Keys("\"byiwA <C-r>b!<Esc>");
			Assert.Equal("foo foo!\n", Text);
		}

		[Fact]
		public void EscapeStaysWithTheEditorWhenTheOptionIsOffAndCtrlBracketLeaves()
		{
			Start("ab\n");
			// With the option off, Esc does not leave insert mode, so "y" is still inserted;
			// Ctrl-[ does leave.
			Keys(":set noescnormal<CR>ix<Esc>");
			Assert.Equal(ViMode.VI_MODE_INSERT, Hub.Get().GetViMode());
			Keys("y<C-[>");
			Assert.Equal("xyab\n", Text);
			Assert.Equal(ViMode.VI_MODE_NORMAL, Hub.Get().GetViMode());
		}

		[Fact]
		public void InsertModeEnteredFromTheMenuIsOneUndoStep()
		{
			Start("ab\n");
			// The text typed between the two menu commands forms a single change, so one "u"
			// removes it.
			Assert.True(m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidViEmuEnterInputMode));
			Assert.Equal(ViMode.VI_MODE_INSERT, Hub.Get().GetViMode());
			Keys("xy");
			Assert.True(m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidViEmuEnterNormalMode));
			Assert.Equal("xyab\n", Text);
			Keys("u");
			Assert.Equal("ab\n", Text);
		}
	}
}
