/*
 * Reads a line-based TIO symbol library file into a SymbolPatternLibrary by passing each trimmed
 * line through Tokenise and then through a small state machine. Tokenise turns a line into a
 * token, up to two indices and a value, and ProcessLine hands that token to the handler for the
 * current _parseState. [BEGIN] moves from UNDEFINED to BLOCK, an ObjTp line then selects SYMBOL or
 * SYMBOLTREE and creates the pattern to fill, and [END] stores that pattern under its code and
 * returns to UNDEFINED. All parse state lives in instance fields that Deserialise resets on each
 * call, so one instance must not parse two streams at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Zenvatix.Apps.Simplified.Model.SymbolPatterns;

namespace Zenvatix.Apps.ConfigToCode.SimplSupport
{
    class SymbolPatternSerialiser
    {

        /// <summary>
        /// Any symbol whose Code line gives this value gets SymJamNonExclusive set, even when it
        /// has no SymJam line.
        /// </summary>
        private const int SymbolCode_USP_CSP = 103;

        /// <summary>
        /// UNDEFINED is outside any block, and BLOCK is after [BEGIN] but before ObjTp. SYMBOL and
        /// SYMBOLTREE are inside a typed block, and ERROR makes the next line throw.
        /// </summary>
        enum ParseState { UNDEFINED, BLOCK, SYMBOL, SYMBOLTREE, OTHER, ERROR }
        /// <summary>
        /// NVPair marks a key=value line whose key matched no known form, and Undefined marks a
        /// blank line or a line with no '='. A token that has no case in the current state's
        /// handler is ignored.
        /// </summary>
        public enum ParseToken { Undefined, Comment, BlockOpen, BlockClose, NVPair,
                            IsProtected, IsSymbol, IsSymbolTree, Name, Code,
                                Hint, JamOnExclusive,
                            InputCue, ParamCue, OutputCue,
                            InputType, ParamType, OutputType,
                            InputNum,  ParamNum, OutputNum,
                            InputMin,  InputMax, ParamMin, ParamMax, OutputMin, OutputMax,
                            InputLayoutOffset, OutputLayoutOffset, ParamLayoutOffset,
                            InputJoinOffset, OutputJoinOffset, ParamJoinOffset, SymbolTreeCode,
                            SymbolTree, SymbolIcon}

        ParseState _parseState;

        /// <summary>
        /// These hold the pattern being filled between its ObjTp line and its [END]. The state
        /// handlers use them without null checks, so each is set only while the matching SYMBOL or
        /// SYMBOLTREE state is active.
        /// </summary>
        SymbolPattern _tmpSymbol;
        SymbolTreePattern _tmpSymbolTree;

        /// <summary>
        /// One-based count of lines read, used in the error message that Deserialise throws.
        /// </summary>
        private int _lineNumber;
        private long _bytesRead;
        private long _totalBytes;
        private int _symbolCount;

        public SymbolPatternSerialiser()
        {
            
        }

        /// <summary>
        /// Opens the file read-only, lets other readers share it and parses the whole file.
        /// Exceptions from opening the file or from parsing pass straight to the caller.
        /// </summary>
        public SymbolPatternLibrary LoadTioFromFile(string filePath)
        {
            SymbolPatternLibrary lib = null;

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                lib = Deserialise(fs);
                fs.Close();
            }

            return lib;
        }


        /// <summary>
        /// Resets every parse field, then feeds the stream line by line into ProcessLine. An empty
        /// stream gives an empty library. A block still open at the end of the stream is dropped,
        /// because patterns reach the library only on [END].
        /// </summary>
        private SymbolPatternLibrary Deserialise(Stream stream)
        {
            SymbolPatternLibrary library = new SymbolPatternLibrary();

            _parseState = ParseState.UNDEFINED;
            _tmpSymbol = null;
            _tmpSymbolTree = null;
            _lineNumber = 0;
            _bytesRead = 0;
            _totalBytes = stream.Length;
            _symbolCount = 0;

            string line;
            StreamReader fileContent = new StreamReader(stream);

            while ((line = fileContent.ReadLine()) != null)
            {
                _lineNumber++;
                _bytesRead += line.Length;

                // Exceptions thrown inside ProcessLine, such as a FormatException from Int32.Parse
                // on a numeric field, leave the loop as they are, without this line-number
                // message.
                if (!ProcessLine(library.Symbols, library.SymbolTreeLib, line))
                    throw new Exception(String.Format("TioSerialiser: Error on line [{0}:{1}]", 
                        _lineNumber, line));
            }

            return library;
        }

        
        /// <summary>
        /// Tokenises the line first, then lets the current state decide what the token does. A
        /// handler that changes _parseState affects only how the next line is treated.
        /// </summary>
        private bool ProcessLine(Dictionary<int, SymbolPattern> library, Dictionary<int, SymbolTreePattern> treeLibrary,string line)
        {
            ParseToken token;
            int index1, index2;
            string value;

            Tokenise(line, out token, out index1, out index2, out value);

            switch (_parseState)
            {
                case ParseState.UNDEFINED:
                    ProcessStateUndefined(token);
                    break;

                case ParseState.BLOCK:
                    ProcessStateBlock(token);
                    break;

                case ParseState.SYMBOL:
                    ProcessStateSymbol(library, token, index1, index2, value);
                    break;

                case ParseState.SYMBOLTREE:
                    ProcessStateSymbolTree(treeLibrary, token, value);
                    break;

                // ERROR is entered only when the IsProtected line is read in UNDEFINED state, so
                // the line after it throws. If that marker is the last line, parsing ends without
                // an error.
                case ParseState.ERROR:
                    throw new InvalidOperationException("TioSerilaiser: Error during parsing.");
                    
                default:
                    throw new InvalidOperationException("TioSerilaiser: The state machine is very broken during parsing.");

            }
            return true;
        }
        /// <summary>
        /// Fills the pending SymbolTreePattern. On [END] it is stored under its SymbolCode,
        /// replacing any earlier tree with the same code. A non-numeric Code or SymbolIcon value
        /// throws FormatException.
        /// </summary>
        private void ProcessStateSymbolTree(Dictionary<int, SymbolTreePattern> treeLibrary, ParseToken token, string value)
        {
            switch (token)
            {
                case ParseToken.BlockClose:
                    treeLibrary[_tmpSymbolTree.SymbolCode] = _tmpSymbolTree;
                    _parseState = ParseState.UNDEFINED;
                    _tmpSymbolTree = null;
                    break;
                case ParseToken.Name:
                    _tmpSymbolTree.SymbolName = value;
                    break;
                case ParseToken.Code:
                    _tmpSymbolTree.SymbolCode = Int32.Parse(value);
                    break;
                case ParseToken.SymbolIcon:
                    _tmpSymbolTree.SymbolIcon = Int32.Parse(value);
                    break;
            }
        }

        /// <summary>
        /// Applies one property line to the pending symbol. Input, Param and Output tokens go to
        /// the matching block list, with index1 as the zero-based block taken from the key's list
        /// number and index2 as the cue number. Example: InputList2Cue5=Power is lowercased to
        /// inputlist2cue5 and gives AddCue(InputBlocks, 1, 5, "Power"), with the value keeping its
        /// case.
        /// </summary>
        private void ProcessStateSymbol(Dictionary<int, SymbolPattern> library, ParseToken token, int index1, int index2, string value)
        {
            switch (token)
            {
                case ParseToken.BlockClose:
                    {
                        // CompleteSymbol runs before the symbol is stored, so the library holds a
                        // finished pattern. A later symbol with the same code replaces this one.
                        _tmpSymbol.CompleteSymbol();
                        library[_tmpSymbol.SymbolCode] = _tmpSymbol;
                        _symbolCount++;
                        _parseState = ParseState.UNDEFINED;
                        _tmpSymbol = null;
                        break;
                    }

                case ParseToken.Name:
                    _tmpSymbol.SymbolName = value;
                    break;

                case ParseToken.Code:
                    _tmpSymbol.SymbolCode = Int32.Parse(value);

                    if (_tmpSymbol.SymbolCode == SymbolCode_USP_CSP)
                        _tmpSymbol.SymJamNonExclusive = true;

                    break;

                case ParseToken.Hint:
                    _tmpSymbol.Hint = value;
                    break;

                case ParseToken.SymbolTreeCode:
                    // Only the tree's code is stored. Trees and symbols go into separate
                    // dictionaries, so the order of their blocks in the file does not affect
                    // loading.
                    _tmpSymbol.SymbolTree = Int32.Parse(value);
                    break;

                case ParseToken.JamOnExclusive:
                    _tmpSymbol.SymJamNonExclusive = true;
                    break;
                case ParseToken.InputCue:
                    _tmpSymbol.AddCue(_tmpSymbol.InputBlocks, index1, index2, value);                    
                    break;

                case ParseToken.InputType:
                    // The type string is converted by SymbolPatternCue.GetCueTypeFromString.
                    // index1 and index2 pick the block and cue in the same way as for AddCue.
                    _tmpSymbol.SetCueType(_tmpSymbol.InputBlocks, index1, index2, SymbolPatternCue.GetCueTypeFromString(value));
                    break;

                case ParseToken.InputMin:
                    _tmpSymbol.SetCueMin(_tmpSymbol.InputBlocks, index1, Int32.Parse(value));
                    break;
                // A fixed count sets the block's min and max to the same value. Example:
                // numfixedinputs=3 gives min 3 and max 3. The numfixedinputs key has no list
                // number, so index1 is 0 and the first block is always the target.
                case ParseToken.InputNum:
                    _tmpSymbol.SetCueMin(_tmpSymbol.InputBlocks, index1, Int32.Parse(value));
                    _tmpSymbol.SetCueMax(_tmpSymbol.InputBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.InputMax:
                    _tmpSymbol.SetCueMax(_tmpSymbol.InputBlocks, index1, Int32.Parse(value));
                    break;

                case ParseToken.InputLayoutOffset:
                    // Offsets use only index1. offsetinputs has no list number and so applies to
                    // block 0, while offsetinputlistN targets block N-1.
                    _tmpSymbol.SetCueLayoutOffset(_tmpSymbol.InputBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.InputJoinOffset:
                    _tmpSymbol.SetCueJoinOffset(_tmpSymbol.InputBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.ParamCue:
                    _tmpSymbol.AddCue(_tmpSymbol.ParameterBlocks, index1, index2, value);
                    break;

                case ParseToken.ParamType:
                    _tmpSymbol.SetCueType(_tmpSymbol.ParameterBlocks, index1, index2, SymbolPatternCue.GetCueTypeFromString(value));
                    break;

                case ParseToken.ParamMin:
                    _tmpSymbol.SetCueMin(_tmpSymbol.ParameterBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.ParamNum:
                    _tmpSymbol.SetCueMin(_tmpSymbol.ParameterBlocks, index1, Int32.Parse(value));
                    _tmpSymbol.SetCueMax(_tmpSymbol.ParameterBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.ParamMax:
                    _tmpSymbol.SetCueMax(_tmpSymbol.ParameterBlocks, index1, Int32.Parse(value));
                    break;

                case ParseToken.ParamLayoutOffset:
                    _tmpSymbol.SetCueLayoutOffset(_tmpSymbol.ParameterBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.ParamJoinOffset:
                    _tmpSymbol.SetCueJoinOffset(_tmpSymbol.ParameterBlocks, index1, Int32.Parse(value));
                    break;

                case ParseToken.OutputCue:
                    _tmpSymbol.AddCue(_tmpSymbol.OutputBlocks, index1, index2, value);
                    break;

                case ParseToken.OutputType:
                    _tmpSymbol.SetCueType(_tmpSymbol.OutputBlocks, index1, index2, SymbolPatternCue.GetCueTypeFromString(value));
                    break;

                case ParseToken.OutputMin:
                    _tmpSymbol.SetCueMin(_tmpSymbol.OutputBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.OutputNum:
                    _tmpSymbol.SetCueMin(_tmpSymbol.OutputBlocks, index1, Int32.Parse(value));
                    _tmpSymbol.SetCueMax(_tmpSymbol.OutputBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.OutputMax:
                    _tmpSymbol.SetCueMax(_tmpSymbol.OutputBlocks, index1, Int32.Parse(value));
                    break;

                case ParseToken.OutputLayoutOffset:
                    _tmpSymbol.SetCueLayoutOffset(_tmpSymbol.OutputBlocks, index1, Int32.Parse(value));
                    break;
                case ParseToken.OutputJoinOffset:
                    _tmpSymbol.SetCueJoinOffset(_tmpSymbol.OutputBlocks, index1, Int32.Parse(value));
                    break;

            }
        }

        /// <summary>
        /// After [BEGIN], only an ObjTp line or [END] has any effect. Property lines placed before
        /// ObjTp are ignored and lost.
        /// </summary>
        private void ProcessStateBlock(ParseToken token)
        {

            switch (token)
            {
                // An empty block goes back to UNDEFINED without storing anything.
                case ParseToken.BlockClose:
                    _parseState = ParseState.UNDEFINED;
                    _tmpSymbol = null;
                    break;

                case ParseToken.IsSymbol:
                    _tmpSymbol = new SymbolPattern();
                    _parseState = ParseState.SYMBOL;
                    break;

                case ParseToken.IsSymbolTree:
                    _tmpSymbolTree = new SymbolTreePattern();
                    _parseState = ParseState.SYMBOLTREE;
                    break;
            }
        }

        /// <summary>
        /// Outside a block, only [BEGIN] and the IsProtected line change state. Every other line,
        /// comments included, is skipped.
        /// </summary>
        private void ProcessStateUndefined(ParseToken token)
        {
            if (token == ParseToken.BlockOpen)
            {
                _parseState = ParseState.BLOCK;
            }
            else if(token == ParseToken.IsProtected)
            {
                _parseState = ParseState.ERROR;
            }
        }

        /// <summary>
        /// Decodes a line from a TIO file
        /// </summary>
        /// <param name="tioLine"></param>
        /// <param name="token"></param>
        /// <param name="index1"></param>
        /// <param name="index2"></param>
        /// <param name="value"></param>
        private static void Tokenise(
            string tioLine, out ParseToken token, out int index1, out int index2, out string value)
        {

            // These defaults are what a blank or whitespace-only line returns: Undefined, zero
            // indices and an empty value.
            token = ParseToken.Undefined;
            index1 = 0;
            index2 = 0;
            value = "";

            // Trimming makes whitespace around markers and keys irrelevant, and a comment is any
            // line whose first non-blank character is ';'.
            tioLine = tioLine.Trim();

            if (String.IsNullOrEmpty(tioLine))
                return;

            if (tioLine[0] == ';')
            {
                token = ParseToken.Comment;
                return;
            }

            // The block markers are matched exactly and case-sensitively after trimming, unlike
            // keys, which are lowercased before they are compared.
            if (tioLine == "[BEGIN]")
            {
                token = ParseToken.BlockOpen;
                return;
            }
            if (tioLine == "[END]")
            {
                token = ParseToken.BlockClose;
                return;
            }
            // Only this exact trimmed line yields IsProtected. The comparison is case-sensitive.
            if (tioLine == "FeSchVr=001")
            {
                token = ParseToken.IsProtected;
                return;
            }

            // Splits at the first '=', so a value may itself contain '='. The key is lowercased
            // for matching, but the value keeps its case.
            int i = tioLine.IndexOf('=');

            if (i >= 0)
            {

                // NVPair is the fallback for any key=value line that no later check claims.
                token = ParseToken.NVPair;

                string key = tioLine.Substring(0, i);
                value = tioLine.Substring(i + 1);

                key = key.ToLower();

                if (key == "objtp" && value.ToLower() == "symbol")
                {
                    token = ParseToken.IsSymbol;
                    return;
                }
                if (key == "name")
                {
                    token = ParseToken.Name;
                    return;
                }
                if (key == "code")
                {
                    token = ParseToken.Code;
                    return;
                }
                if (key == "hint")
                {
                    token = ParseToken.Hint;
                    return;
                }
                if (key == "symjam" && value.ToLower() == "nonexclusive")
                {
                    token = ParseToken.JamOnExclusive;
                    return;
                }
                if (key == "symboltree")
                {
                    token = ParseToken.SymbolTreeCode;
                    return;
                }

                // Unlike ObjTp=Symbol, this test is case-sensitive on the value, so
                // objtp=symboltree falls through and ends as NVPair.
                if (key == "objtp" && value == "SymbolTree")
                {
                    token = ParseToken.IsSymbolTree;
                    return;
                }

                if (key == "symbolicon")
                {
                    token = ParseToken.SymbolIcon;
                    return;
                }       

                // Prefix checks run in the order input, output, param. A key that starts with a
                // prefix but fails to parse falls through to the later checks and can end as
                // NVPair.
                if (ParseIOPListWithSuffix(key, "input", "cue", out index1, out index2))
                {
                    token = ParseToken.InputCue;
                    return;
                }

                if (ParseIOPListWithSuffix(key, "input", "sigtype", out index1, out index2))
                {
                    token = ParseToken.InputType;
                    return;
                }

                // Exact keys carry no list number. index1 stays 0 because each preceding helper
                // call resets it.
                if (key == "numfixedinputs")
                {
                    token = ParseToken.InputNum;
                    return;
                }

                if (ParseIOPList(key, "minvariableinputs", out index1))
                {
                    token = ParseToken.InputMin;
                    return;
                }

                if (ParseIOPList(key, "maxvariableinputs", out index1))
                {
                    token = ParseToken.InputMax;
                    return;
                }

                if (key == "offsetinputs")
                {
                    token = ParseToken.InputLayoutOffset;
                    return;
                }

                if (ParseIOPList(key, "offsetinputlist", out index1))
                {
                    token = ParseToken.InputJoinOffset;
                    return;
                }


                if (ParseIOPListWithSuffix(key, "output", "cue", out index1, out index2))
                {
                    token = ParseToken.OutputCue;
                    return;
                }

                if (ParseIOPListWithSuffix(key, "output", "sigtype", out index1, out index2))
                {
                    token = ParseToken.OutputType;
                    return;
                }

                if (key == "numfixedoutputs")
                {
                    token = ParseToken.OutputNum;
                    return;
                }

                if (ParseIOPList(key, "minvariableoutputs", out index1))
                {
                    token = ParseToken.OutputMin;
                    return;
                }

                if (ParseIOPList(key, "maxvariableoutputs", out index1))
                {
                    token = ParseToken.OutputMax;
                    return;
                }

                if (key == "offsetoutputs")
                {
                    token = ParseToken.OutputLayoutOffset;
                    return;
                }

                if (ParseIOPList(key, "offsetoutputlist", out index1))
                {
                    token = ParseToken.OutputJoinOffset;
                    return;
                }

                if (ParseIOPListWithSuffix(key, "param", "cue", out index1, out index2))
                {
                    token = ParseToken.ParamCue;
                    return;
                }

                if (ParseIOPListWithSuffix(key, "param", "sigtype", out index1, out index2))
                {
                    token = ParseToken.ParamType;
                    return;
                }

                if (key == "numfixedparams")
                {
                    token = ParseToken.ParamNum;
                    return;
                }

                if (ParseIOPList(key, "minvariableparams", out index1))
                {
                    token = ParseToken.ParamMin;
                    return;
                }

                if (ParseIOPList(key, "maxvariableparams", out index1))
                {
                    token = ParseToken.ParamMax;
                    return;
                }

                if (key == "offsetparams")
                {
                    token = ParseToken.ParamLayoutOffset;
                    return;
                }

                if (ParseIOPList(key, "offsetparamlist", out index1))
                {
                    token = ParseToken.ParamJoinOffset;
                    return;
                }

                // No match.. token will stay NVPair

            }
        }

        /// <summary>
        /// Matches keys such as offsetinputlist3. When the key starts with prefix and contains
        /// 'list', the digits after 'list' give a zero-based index1, so 3 becomes 2. A key equal to
        /// the prefix with no 'list' still matches, with index1 0. Non-numeric text after 'list'
        /// returns false. A number too large for Int32 throws OverflowException, which is not
        /// caught here.
        /// </summary>
        private static bool ParseIOPList(string value, string prefix, out int index1)
        {
            index1 = 0;

            if (value.StartsWith(prefix))
            {
                int d = value.IndexOf("list");

                if (d > 0)
                {
                    try
                    {
                        index1 = Int32.Parse(value.Substring(d + 4)) - 1;
                    }
                    catch (FormatException)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Matches keys such as inputlist2cue5. index2 is the number after the suffix, taken as is
        /// (5), and index1 is the number between 'list' and the suffix minus one (2 becomes 1).
        /// inputcue3 gives index1 0 and index2 3. The key is rejected when the suffix is missing or
        /// is not followed by digits.
        /// </summary>
        private static bool ParseIOPListWithSuffix(string value, string prefix, string suffix, out int index1, out int index2)
        {
            index1 = 0;
            index2 = 0;

            if (value.StartsWith(prefix))
            {
                int s = value.IndexOf(suffix);
                if (s > 0)
                {
                    try
                    {
                        index2 = Int32.Parse(value.Substring(s + suffix.Length));
                    }
                    catch (FormatException)
                    {
                        return false;
                    }

                    int d = value.IndexOf("list");

                    if (d > 0)
                    {
                        try
                        {
                            // The length s-d-4 spans the text from the end of 'list' to the start
                            // of the suffix. An empty gap, as in inputlistcue1, leaves index1 at
                            // 0.
                            string sli = value.Substring(d + 4, s-d-4);
                            if(!string.IsNullOrEmpty(sli))
                                index1 = Int32.Parse(sli) - 1;                            
                        }
                        catch (FormatException)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

    }
}
