/*
 * Checks normal-mode commands by typing keys into a fresh view and comparing the buffer text or
 * the zero-based caret afterwards. Run is the entry point for most tests. Some tests keep sending
 * keys to the same view to check undo, registers, the mode's caret shape and status, or the system
 * clipboard.
 */
using garvetia;
using VSHub;
using Xunit;

namespace Tests
{
	// Normal mode commands typed into a view
	public sealed class NormalModeTests : HostTest
	{
		/// <summary>
		/// Shuts down any host that an earlier Run in the same test started. This lets a test, like
		/// the dot-repeat one, check several texts with a fresh host each time.
		/// </summary>
		private void Run(string strText, string strKeys)
		{
			if (m_qHost != null)
				Shutdown();
			Start(strText);
			Keys(strKeys);
		}

		[Fact]
		public void OperatorWithCountedMotionDeletesWords()
		{
			// The count applies to the motion: three words and their trailing spaces go, leaving
			// "four" with the caret at its start.
			Run("one two three four\n", "3dw");
			Assert.Equal("four\n", Text);
			Assert.Equal("0,0", Caret);
		}

		/// <summary>
		/// Among the cases, "jdk" removes both lines because k is linewise, leaving an empty
		/// buffer.
		/// </summary>
		[Theory]
		[InlineData("a b\nc\n", "wdw", "a \nc\n")]               // the last word of a line stops at its end
		[InlineData("foo bar\n", "cwx<Esc>", "x bar\n")]         // cw changes up to the end of the word
		[InlineData("ab cd\nef\n", "wd$", "ab \nef\n")]
		[InlineData("  foo\nbar\n", "jdk", "")]                  // linewise motion
		[InlineData("foo bar\nbaz\n", "wdb", "bar\nbaz\n")]
		[InlineData("foo bar baz\n", "dtz", "z\n")]
		[InlineData("x(a(b)c)y\n", "ld%", "xy\n")]
		[InlineData("one two\nthree\n", "ldiw", " two\nthree\n")]
		[InlineData("one two three\n", "wdaw", "one three\n")]
		[InlineData("a\nb\nc\nd", "jdG", "a")]
		public void OperatorsTakeTheRangeTheirMotionGives(string strText, string strKeys, string strResult)
		{
			Run(strText, strKeys);
			Assert.Equal(strResult, Text);
		}

		[Fact]
		public void YankedLinePutsBelowTheCursorLine()
		{
			Run("first\nsecond\nthird\n", "yyjp");
			Assert.Equal("first\nsecond\nfirst\nthird\n", Text);
			Assert.Equal("2,0", Caret);
		}

		[Fact]
		public void CharacterwisePutGoesAfterTheCursorAndBeforeWithP()
		{
			// Trace: "yl" yanks "a", and "p" puts it after the cursor, giving "aab" with the caret
			// at 1. Then "2P" puts "aa" before it, giving "aaaab" with the caret on the last put
			// character at 2.
			Run("ab\n", "ylp2P");
			Assert.Equal("aaaab\n", Text);
			Assert.Equal("0,2", Caret);
		}

		[Fact]
		public void NamedRegistersKeepTheirTextAndUpperCaseAppends()
		{
			// Trace: "one" is yanked into a, and the upper-case A appends "two". "three" is
			// deleted, and the two-line register is put below "four", with the caret on its first
			// line.
			Run("one\ntwo\nthree\nfour", "\"ayyj\"Ayyjdd\"ap");
			Assert.Equal("one\ntwo\nfour\none\ntwo", Text);
			Assert.Equal("3,0", Caret);
		}

		[Fact]
		public void UndoRevertsTheLastChangeAndRedoRedoesIt()
		{
			Run("abc def\n", "dwx");
			Keys("u");
			Assert.Equal("def\n", Text);
			Keys("u");
			Assert.Equal("abc def\n", Text);
			Keys("<C-r>");
			Assert.Equal("def\n", Text);
		}

		[Fact]
		public void UndoStopsAtAChangeMadeOutsideTheCore()
		{
			Run("abc\ndef\n", "x");
			// The "y" typed while the package is toggled off goes straight into the editor,
			// replacing "a". The final "u" undoes only the "dd" and leaves that outside change in
			// place.
			m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidEnableDisable);
			Keys("y");
			m_qHost.InvokeMenuCommand(PkgCmdIDList.cmdidEnableDisable);
			Keys("jddu");
			Assert.Equal("ybc\ndef\n", Text);
		}

		[Fact]
		public void DotRepeatsTheLastChangeWithItsCountOrANewOne()
		{
			// Trace: "dd" deletes "1", "." deletes "2", and "2." deletes "3" and "4" with the new
			// count.
			Run("1\n2\n3\n4\n5\n6\n", "dd.2.");
			Assert.Equal("5\n6\n", Text);
			Run("a b c d e\n", "cwX<Esc>w.");
			Assert.Equal("X X c d e\n", Text);
		}

		[Fact]
		public void FailedMotionLeavesTheBufferAndCaretAlone()
		{
			Run("abc\ndef\n", "lkdk");
			Assert.Equal("abc\ndef\n", Text);
			Assert.Equal("0,1", Caret);
			Keys("x");
			Assert.Equal("ac\ndef\n", Text);
		}

		[Theory]
		[InlineData("abc\n", "lx", "ac\n")]
		[InlineData("abc\n", "$X", "ac\n")]
		[InlineData("abc def\n", "wD", "abc \n")]
		[InlineData("a\n   b\n", "J", "a b\n")]
		[InlineData("a\n   b\n", "gJ", "a   b\n")]
		[InlineData("abc\n", "~~", "ABc\n")]
		[InlineData("abc\n", "2rx", "xxc\n")]
		[InlineData("abc\n", "sX<Esc>", "Xbc\n")]
		[InlineData("abc\n", ">>", "    abc\n")]
		[InlineData("    abc\n", "<lt><lt>", "abc\n")]
		[InlineData("a b\n", "wCz<Esc>", "a z\n")]
		public void SimpleCommandsEditAtTheCursor(string strText, string strKeys, string strResult)
		{
			Run(strText, strKeys);
			Assert.Equal(strResult, Text);
		}

		/// <summary>
		/// In "4ljj", the one-character line clamps the caret to column 0, and the wanted column 4
		/// comes back on the line after.
		/// </summary>
		[Theory]
		[InlineData("foo bar.baz\n", "ww", "0,7")]
		[InlineData("foo bar.baz", "WW", "0,10")]
		[InlineData("foo bar\n", "e", "0,2")]
		[InlineData("foo bar\n", "$b", "0,4")]
		[InlineData("foo bar\n", "$ge", "0,2")]
		[InlineData("  ab\n", "$^", "0,2")]
		[InlineData("a,b,c\n", "f,;", "0,3")]
		[InlineData("a,b,cd\n", "$T,;", "0,2")]
		[InlineData("(a\nb)\n", "j%", "0,0")]
		[InlineData("abcdef\nx\nabcdef\n", "4ljj", "2,4")]      // the wanted column survives a short line
		[InlineData("a\nb\nc\n", "2G", "1,0")]
		[InlineData("a\nb\n  c", "G", "2,2")]
		[InlineData("ab\ncd\n", "j<BS><BS>", "0,0")]                // Backspace and Space cross lines
		[InlineData("ab\ncd\n", "l  ", "1,1")]
		[InlineData("a\n  b\nc\n", "jMk", "0,0")]
		[InlineData("abc\n  de\n", "jg$g^", "1,2")]
		[InlineData("abcd\nef\n", "3lgjgk", "0,3")]
		public void MotionsMoveTheCaret(string strText, string strKeys, string strCaret)
		{
			Run(strText, strKeys);
			Assert.Equal(strCaret, Caret);
		}

		[Fact]
		public unsafe void CaretShapeAndStatusFollowTheMode()
		{
			// "2d" leaves an operator pending, which shows as a half-block caret and the pending
			// keys in the status text.
			Run("abc\n", "2d");
			Assert.Equal(ViCaretShape.CARET_HALFBLOCK, CommonFuncs.GetCaretShapeForMode(Hub.Get().GetViCore()));
			Assert.Equal("2d", m_qHost.StatusText);
			Keys("<Esc>i");
			Assert.Equal(ViCaretShape.CARET_LINE, CommonFuncs.GetCaretShapeForMode(Hub.Get().GetViCore()));
			Assert.Equal("-- INSERT --", m_qHost.StatusText);
			// In insert mode the view's own caret is hidden.
			Assert.True(m_qView.Caret.IsHidden);
			Keys("<Esc>");
			Assert.Equal(ViCaretShape.CARET_BLOCK, CommonFuncs.GetCaretShapeForMode(Hub.Get().GetViCore()));
		}

		[Fact]
		public void StarRegisterIsTheClipboardAndSoIsTheDefaultOneWhenTheClipboardPreferenceIsOn()
		{
			// The clipboard gets CRLF line endings while the buffer keeps "\n". Under these
			// defaults, a "yiw" with no register also fills the clipboard, and "P" puts the
			// clipboard's line above "two".
			Run("one\ntwo\n", "\"*yy");
			Assert.Equal("one\r\n", DotNetSysClipboard.GetText());
			Keys("jyiw");
			Assert.Equal("two", DotNetSysClipboard.GetText());
			DotNetSysClipboard.SetText("new\r\n");
			Keys("P");
			Assert.Equal("one\nnew\ntwo\n", Text);
		}
	}
}
