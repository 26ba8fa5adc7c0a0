/*
 * Evaluates a small function-call language used to fill XML templates with values. Process trims
 * the text, returns quoted constants and plain text as they are, and sends Name(args) calls to the
 * methods below. Most of those methods split their raw argument text with
 * ExpressionAnalyzer.GetParameters and pass each piece back through Process, so calls nest.
 * InternalParameters holds parameters and stacks, InternalVariables the equipment variables, a
 * per-instance dictionary the temp variables, and InputNode the XML that XPath reads. Set these
 * before calling Process; a method whose collection or node is missing does nothing, or returns
 * null or its raw arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// Build dynamic XML input from a XML template with expressions
    /// </summary>
    public class ExpressionAnalyzerParser
    {
        /// <summary>
        /// This is the current XmlNode of the parser phase.
        /// Must contains a valid XML, or can be <empty/>
        /// </summary>
        public XmlNode InputNode { get; set; }
        
        /// <summary>
        /// EquipmentParameterCollection internal that are used in the expression parsing
        /// This object is internally updated when functions is executed
        /// </summary>
        public EquipmentParameterCollection InternalParameters { get; set; }

        /// <summary>
        /// EquipmentVariableCollection internal that are used in the expression parsing
        /// This object is internally updated when functions is executed
        /// </summary>
        public EquipmentVariableCollection InternalVariables { get; set; } 

        /// <summary>
        /// XPathNavigation object
        /// </summary>

        public XPathNavigator Navigator 
        {
            get
            {
                // Built on first use from whatever InputNode is at that moment, then cached; it
                // stays null while InputNode is null.
                if (m_Navigator == null && InputNode != null )
                {
                    m_Navigator = InputNode.CreateNavigator();
                }
                return m_Navigator;
            }
        }

        /// <summary>
        /// Never reset: assigning a different InputNode after the first XPath call leaves XPath
        /// evaluating through the navigator built from the earlier node.
        /// </summary>
        XPathNavigator m_Navigator = null;

        /// <summary>
        /// Backs TempVar. It belongs to this parser instance and is never cleared, so values
        /// survive across Process calls on the same instance.
        /// </summary>
        private Dictionary<string, string> m_TempVariables = new Dictionary<string, string>();

        /// <summary>
        /// Static, so every parser instance shares one Random, and System.Random instance methods
        /// are not thread-safe.
        /// </summary>
        private static Random rnd = new Random();


        /// <summary>
        /// Process the expression and executes all functions and return the result as a string
        /// </summary>
        public string Process(string expression)
        {
            // Null passes through, and text that is empty after trimming gives null. A quoted
            // empty constant, two double quotes, gives an empty string instead.
            if (expression == null)
                return expression;

            // Trim expression
            expression = expression.Trim();

            if (expression=="")
                return null;

            // Check if its a constant like "AAA"
            if (IsConstantString(expression))
            {
                // The constant test runs before the call pattern, so a quoted Sum(1,2) comes back
                // as that literal text and is not evaluated.
                return ExtractConstant(expression);
            }

            // Regex returns the next groups
            // 0- the expression received
            // 1- The function name
            // 2- The arguments expression

            GroupCollection matches = ExpressionAnalyzer.GetMatches(expression, @"^(\w*)\s*\((.*)\)$", 2);
            // The whole trimmed text must be one call. The name may be empty, and the argument
            // group is greedy up to the last ')', so for Sum(1,2) + Sum(3) the arguments become
            // 1,2) + Sum(3.
            if (matches != null)
            {
                // So search the String function
                if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Return"))
                    return this.Return(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "RemoveParam"))
                {
                    this.RemoveParameter(matches[2].Value);
                    // Functions that only change state return null, so inside Concat or For they
                    // add nothing to the output.
                    return null;
                }
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "CreateParam") || ExpressionAnalyzer.IsEqual(matches[1].Value, "SetParamValue"))
                {
                    // CreateParam and SetParamValue are the same operation: each updates the
                    // matching parameter or adds a new one.
                    this.CreateParameter(matches[2].Value);
                    return null;
                }
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "GetParamValue"))
                    return GetParameterValue(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "GetVarValue"))
                    return GetEquipmentVariableValue(matches[2].Value,false);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "SetVarValue"))
                {
                    SetEquipmentVariableValue(matches[2].Value, false);
                    return null;
                }
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "GetVarIdValue"))
                    return GetEquipmentVariableValue(matches[2].Value, true);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "SetVarIdValue"))
                {
                    SetEquipmentVariableValue(matches[2].Value, true);
                    return null;
                }
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Concat"))
                    return this.Concat(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Padleft"))
                    return this.PadLeft(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Substring"))
                    return this.Substring(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "XPath"))
                    return this.XPath(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Date"))
                    return this.Date(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "For"))
                    return this.For(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Random"))
                    return this.Random(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Sum"))
                    return this.Sum(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Subtract"))
                    return this.Subtract(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Max"))
                    return this.Max(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Min"))
                    return this.Min(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "TempVar"))
                    return this.TempVar(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "CreateStack"))
                {
                    this.CreateStack(matches[2].Value);
                    return null;
                }
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Push"))
                {
                    this.PushStack(matches[2].Value);
                    return null;
                }
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "Pop"))
                    return this.PopStack(matches[2].Value);
                else if (ExpressionAnalyzer.IsEqual(matches[1].Value, "StackCount"))
                    return this.StackCount(matches[2].Value);
                else
                    // Unknow  function then return the value of the expression
                    return expression;
            }
            else
            {
                // Not a function, so return the value of the expression
                return expression;
            }
        }

        /// <summary>
        /// Return
        /// 1. First param resolves return value
        /// 2. Other params are processed consecutively
        /// </summary>
        public string Return(string rawParameters)
        {
            // Arguments after the first are evaluated first, in order, only for their side
            // effects; the first is evaluated last so it sees their results. Example:
            // Return(GetParamValue("X","1"), SetParamValue("X","1","5")) sets X at index 1 to "5"
            // and returns "5". No arguments gives null.
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters);

                if (parameters != null && parameters.Count >= 1)
                {
                    for (int i = 1; i < parameters.Count; i++)
                    {
                        Process(parameters[i]);
                    }
                    return Process(parameters[0]);
                }
            }

            return null;
        }

        /// <summary>
        /// Remove One Or All parameters
        /// 1. the name of the parameters
        /// 2. the index or * for all
        /// </summary>
        public void RemoveParameter(string rawParameters)
        {
            if (rawParameters != null && InternalParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters,2);

                if (parameters != null)
                {
                    // Both the name and the index go through Process, so either may be a nested
                    // call.
                    string varName = Process(parameters[0]);
                    var varIndex = Process(parameters[1]);

                    // The '*' form removes every parameter with that name, whatever its index,
                    // including the empty-index entry that holds a stack of that name.
                    if (varIndex == "*")
                    {
                        // ToList takes a copy of the matches, so the collection is not changed
                        // while the query over it is still running.
                        InternalParameters.Where(i => String.Compare(i.Name, varName, true) == 0).ToList().ForEach(removeItem => {                        
                            InternalParameters.Remove(removeItem);
                        });
                    }
                    else
                    {
                        int index = 0;
                        // Any other index must parse as an integer. The parsed number is then
                        // ignored and the text is compared, so "01" does not remove a parameter
                        // stored with index "1", and a non-numeric index removes nothing.
                        if (Int32.TryParse(varIndex, out index))
                        {
                            InternalParameters.Where(i => String.Compare(i.Name, varName, true) == 0 && i.Index == varIndex).ToList().ForEach(removeItem =>
                            {
                                InternalParameters.Remove(removeItem);
                            });

                        }
                    }
                }
            }
        }


        /// <summary>
        /// Create a new parameter (can be returned to host). NOT THREAD SAFE
        /// 1. the name of the parameter
        /// 2. the index (must be specified always - or not exits)
        /// 3. the value of the parameter
        /// </summary>
        public void CreateParameter(string rawParameters)
        {
            if (rawParameters != null && InternalParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 3);

                if (parameters != null)
                {
                    string varName = Process(parameters[0]);
                    var varIndex = Process(parameters[1]);
                    var varValue = Process(parameters[2]);

                    int index = 0;
                    // The index must be integer text, so an empty-index stack entry cannot be
                    // created or overwritten here; the text itself, not the parsed number, is
                    // stored and compared.
                    if (Int32.TryParse(varIndex, out index))
                    {
                        // The name is compared without regard to case and the index as exact text.
                        // An existing match is updated in place, so repeated SetParamValue calls
                        // never add a duplicate.
                        EquipmentParameter localParameter = InternalParameters.Where(i => String.Compare(i.Name, varName, true) == 0 && i.Index == varIndex).FirstOrDefault();

                        if (localParameter != null)
                        {
                            localParameter.Value = varValue;
                        }
                        else
                        {
                            localParameter = new EquipmentParameter();

                            InternalParameters.Add(localParameter);

                            localParameter.Name = varName;
                            localParameter.Index = varIndex;
                            localParameter.Value = varValue;
                        }

                        // After every create or update, the whole InternalParameters collection is
                        // handed to Utilities.AddEquipmentParameters together with InputNode; this
                        // step is skipped when InputNode is null.
                        if(InputNode != null) Torvonix.Utilities.Utilities.AddEquipmentParameters(InputNode, InternalParameters);
                    }

                }
            }
        }


        /// <summary>
        /// Return the string value of a parameter
        /// 1. the name of the parameter
        /// 2. the index (must be specified always - or not exits)
        /// </summary>
        public string GetParameterValue(string rawParameters)
        {
            if (rawParameters != null && InternalParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 2);

                if (parameters != null)
                {
                    string varName = Process(parameters[0]);
                    var varIndex = Process(parameters[1]);

                    int index =0;
                    // Unlike CreateParameter, an empty index is accepted as well as integer text.
                    // This lets the empty-index entry holding a stack be read, giving its raw text
                    // such as FIFO*a;b.
                    if (varIndex == "" || Int32.TryParse(varIndex, out index))
                    {
                        EquipmentParameter localParameter = InternalParameters.Where(i => String.Compare(i.Name, varName, true) == 0 && i.Index ==varIndex).FirstOrDefault();

                        if(localParameter != null)
                            return localParameter.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get variable value (generic variable)
        /// 1. the name of the variable
        /// </summary>
        public string GetEquipmentVariableValue(string rawParameters, bool searchById)
        {
            if (rawParameters != null && InternalVariables != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters,1);

                if (parameters != null)
                {
                    string varName = Process(parameters[0]);

                    EquipmentVariable localVariable=null;
                    // Id or Name is compared without regard to case, unlike the collection's own
                    // indexers; the first match wins.
                    if(searchById)
                         localVariable = InternalVariables.Where(i => String.Compare(i.Id, varName, true) == 0).FirstOrDefault();
                    else
                         localVariable = InternalVariables.Where(i => String.Compare(i.Name, varName, true) == 0).FirstOrDefault();
                    
                   
                    if(localVariable != null)
                    {
                        // CurrentValue falls back to DefaultValue while no current value has been
                        // assigned, so this returns the default text until SetVarValue or SetValue
                        // runs. An unknown variable gives null.
                        if (localVariable.CurrentValue != null)
                            return localVariable.CurrentValue.ToString();
                        else
                            return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Set a Input Variable with a new value
        /// 1. the name of the variable
        /// 2. new Value
        /// </summary>
        public void SetEquipmentVariableValue(string rawParameters, bool searchById)
        {
            if (rawParameters != null && InternalVariables != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 2);

                if (parameters != null)
                {
                    string varName = Process(parameters[0]);
                    // The new value is processed like any argument, so it can be a nested call.
                    var varValue = Process(parameters[1]);

                    EquipmentVariable localVariable = null;
                    if (searchById)
                        localVariable = InternalVariables.Where(i => String.Compare(i.Id, varName, true) == 0).FirstOrDefault();
                    else
                        localVariable = InternalVariables.Where(i => String.Compare(i.Name, varName, true) == 0).FirstOrDefault();


                    if (localVariable != null)
                    {
                        // The assignment goes through the CurrentValue setter, so a null result is
                        // stored as an empty string and the variable raises its CurrentValue
                        // notification. A name or Id with no match is ignored without error.
                        localVariable.CurrentValue = varValue;
                    }
                }
            }
        }
        
        
        /// <summary>
        /// Contact string expressions
        /// 2..n expressions
        /// </summary>
        public string Concat(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters);

                if (parameters != null && parameters.Count > 0)
                {
                    StringBuilder localSB = new StringBuilder();

                    // Arguments are processed and appended in order, and null results add nothing.
                    // Example: Concat("Lot", Padleft("7","3","0")) gives "Lot007".
                    foreach (string item in parameters)
			        {
                        localSB.Append(Process(item));
			        }

                    return localSB.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Create a internal Stack (Parameter LIFO OR FIFO) (can be returned to host). NOT THREAD SAFE
        /// 1. the name of the parameter (StackName)
        /// 2. String FIFO | LIFO
        /// 3. OPTIONAL BOOLEAN (True if you want to Reset the stack). If false or not specified an existing stack is kept
        /// </summary>
        public void CreateStack(string rawParameters)
        {
            if (rawParameters != null && InternalParameters != null)
            {
                bool resetStack = false;

                // Try with 3 params
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 3);

                if (parameters != null)
                {                
                    // Only a third argument that bool.TryParse reads as true, such as "true" or
                    // "True", resets the stack; anything else leaves resetStack false.
                    bool.TryParse(Process(parameters[2]), out resetStack);
                }
                else
                {
                    // Try with 2 params
                    parameters = ExpressionAnalyzer.GetParameters(rawParameters, 2);
                }

                // When the three-way split gave null, this uses the two-argument split instead; if
                // both are null, nothing happens.
                if (parameters != null)
                {
                    string stackName = Process(parameters[0]);
                    var stackOrder = Process(parameters[1]);

                    if (stackName != null && stackOrder != null)
                    {                        
                        // Normalize
                        stackOrder = stackOrder.ToUpper().Trim();

                        // Order words are upper-cased first, so "fifo" is accepted; any other word
                        // leaves the parameters untouched.
                        if (stackOrder != "FIFO" && stackOrder != "LIFO")
                            return;
                        
                        // Already exists and not to reset
                        if (!resetStack && InternalParameters.Where(i => String.Compare(i.Name, stackName, true) == 0).FirstOrDefault() != null)
                            return;

                        // Remove all the existing parameters with the stack name
                        InternalParameters.Where(i => String.Compare(i.Name, stackName, true) == 0).ToList().ForEach(removeItem => {
                            // The existence check above counts any parameter with that name, so an
                            // ordinary parameter that shares the name blocks a new stack unless
                            // reset is given. With reset, every parameter of that name is removed,
                            // whatever its index.
                            InternalParameters.Remove(removeItem);
                        });

                        EquipmentParameter localParameter = new EquipmentParameter();

                        InternalParameters.Add(localParameter);

                        localParameter.Name = stackName;
                        localParameter.Index = "";
                        // A stack is one parameter with an empty Index whose Value is the order
                        // word, an asterisk, then its items joined by ';'. For example,
                        // CreateStack("Q","lifo") leaves LIFO*, which PushStack, PopStack and
                        // StackCount all parse.
                        localParameter.Value = stackOrder + "*";

                        // Same hand-off to Utilities.AddEquipmentParameters as CreateParameter,
                        // and likewise skipped without InputNode.
                        if (InputNode != null) Torvonix.Utilities.Utilities.AddEquipmentParameters(InputNode, InternalParameters);
                    }
                }
            }
        }


        /// <summary>
        /// Push an item into an internal Stack (Parameter LIFO OR FIFO). NOT THREAD SAFE
        /// 1. the name of the parameter (StackName)
        /// 2. String ItemValue
        /// </summary>
        public void PushStack(string rawParameters)
        {
            if ( rawParameters != null && InternalParameters != null)
            {
                // Try with 2 params
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 2);

                if (parameters != null)
                {
                    string stackName = Process(parameters[0]);
                    var stackItemValue = Process(parameters[1]);

                    if (stackName != null)
                    {
                        // Only the entry with an empty Index is treated as the stack; same-named
                        // parameters with an index are ignored.
                        EquipmentParameter localParameter = InternalParameters.Where(i => String.Compare(i.Name, stackName, true) == 0 && i.Index == "").FirstOrDefault();

                        // Five characters is the length of the FIFO* or LIFO* prefix; a missing
                        // stack or a shorter value makes the push do nothing.
                        if (localParameter != null && localParameter.Value!=null && localParameter.Value.Length>=5)
                        {
                            string order = localParameter.Value.Substring(0, 4);
                            // Characters 0 to 3 are the order word and character 4 is the
                            // asterisk, so the items start at index 5.
                            string itemsValue = localParameter.Value.Substring(5, localParameter.Value.Length - 5);

                            // Empty entries are dropped on every split. A null or empty pushed
                            // item therefore leaves no trace, and an item containing ';' is read
                            // back as several items.
                            List<string> items = itemsValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            items.Add(stackItemValue);

                            // Example: FIFO*a;b with c pushed becomes FIFO*a;b;c.
                            localParameter.Value = String.Format("{0}*{1}", order, String.Join(";", items)); 
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Pop an item from an internal Stack (Parameter LIFO OR FIFO). NOT THREAD SAFE
        /// 1. the name of the parameter (StackName)
        /// </summary>
        public string PopStack(string rawParameters)
        {
            if ( rawParameters != null && InternalParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 1);

                if (parameters != null)
                {
                    string stackName = Process(parameters[0]);

                    if (stackName != null)
                    {
                        EquipmentParameter localParameter = InternalParameters.Where(i => String.Compare(i.Name, stackName, true) == 0 && i.Index == "").FirstOrDefault();

                        if (localParameter != null && localParameter.Value != null && localParameter.Value.Length >= 5)
                        {
                            string order = localParameter.Value.Substring(0, 4);
                            string itemsValue = localParameter.Value.Substring(5, localParameter.Value.Length - 5);
                            // An existing but empty stack returns an empty string; null is
                            // returned only when no stack was found.
                            string poppedValue ="";

                            List<string> items = itemsValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                            if (items.Count > 0)
                            {
                                // FIFO takes the oldest item and LIFO the newest. From a;b;c, FIFO
                                // pops "a" and leaves FIFO*b;c, while LIFO pops "c" and leaves
                                // LIFO*a;b.
                                if (order == "FIFO")
                                {
                                    poppedValue = items.First();
                                    items.RemoveAt(0);
                                }
                                else if (order == "LIFO")
                                {
                                    poppedValue = items.Last();
                                    items.RemoveAt(items.Count - 1);
                                }                        
                            }

                            // The value is rewritten even when nothing was removed.
                            localParameter.Value = String.Format("{0}*{1}", order, String.Join(";", items)); 

                            return poppedValue;
                        }
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Count number of Items in the a stack
        /// 1. the name of the parameter (StackName)
        /// </summary>
        public string StackCount(string rawParameters)
        {
            if ( rawParameters != null && InternalParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 1);

                if (parameters != null)
                {
                    string stackName = Process(parameters[0]);

                    if (stackName != null)
                    {

                        EquipmentParameter localParameter = InternalParameters.Where(i => String.Compare(i.Name, stackName, true) == 0 && i.Index == "").FirstOrDefault();

                        if (localParameter != null && localParameter.Value != null && localParameter.Value.Length >= 5)
                        {
                            string itemsValue = localParameter.Value.Substring(5, localParameter.Value.Length - 5);

                            List<string> items = itemsValue.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries).ToList();

                            // Counts the non-empty ';' entries after the prefix; for example
                            // FIFO*a;b gives "2".
                            return items.Count.ToString();
                        }
                    }
                }
            }

            // A missing stack or a value shorter than the prefix gives "0", not null.
            return "0";
        }


        /// <summary>
        /// Sum 2 or more integer values and return the result
        /// 2..n integer
        /// </summary>
        public string Sum(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters);

                if (parameters != null && parameters.Count > 0)
                {
                    string firstItem = Process(parameters[0]);

                    int intValue=0;
                    // The first argument must be an integer or the result is null; later arguments
                    // that do not parse are skipped. Example: Sum(1, "x", 3) gives "4", and Sum(7)
                    // gives "7".
                    if (Int32.TryParse(firstItem, out intValue))
                    {
                        for (int i = 1; i < parameters.Count; i++)
                        {
                            string item = Process(parameters[i]);

                            int itemValue = 0;
                            if (Int32.TryParse(item, out itemValue))
                            {
                                // Plain int addition wraps on overflow unless the project enables
                                // checked arithmetic, in which case it throws OverflowException.
                                intValue += itemValue;
                            }
                        }
                        return intValue.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Subtract 1 or more integer values from the first one and return the result
        /// 2..n integer
        /// </summary>
        public string Subtract(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters);

                if (parameters != null && parameters.Count > 0)
                {
                    string firstItem = Process(parameters[0]);

                    int intValue = 0;
                    // Same rules as Sum. Subtract(10, 3, 2) gives "5"; a non-integer first
                    // argument gives null.
                    if (Int32.TryParse(firstItem, out intValue))
                    {
                        for (int i = 1; i < parameters.Count; i++)
                        {
                            string item = Process(parameters[i]);

                            int itemValue = 0;
                            if (Int32.TryParse(item, out itemValue))
                            {
                                intValue -= itemValue;
                            }
                        }
                        return intValue.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Max integer values and return the result 
        /// 2..n integer
        /// </summary>
        public string Max(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters);

                if (parameters != null && parameters.Count > 0)
                {
                    string firstItem = Process(parameters[0]);

                    int intValue = 0;
                    if (Int32.TryParse(firstItem, out intValue))
                    {
                        for (int i = 1; i < parameters.Count; i++)
                        {
                            string item = Process(parameters[i]);

                            int itemValue = 0;
                            if (Int32.TryParse(item, out itemValue))
                            {
                                // Non-integer arguments after the first are skipped; Max(3, "a",
                                // 9) gives "9".
                                if (itemValue > intValue)
                                    intValue = itemValue;
                            }
                        }
                        return intValue.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Find min integer values and return the result 
        /// 2..n integer
        /// </summary>
        public string Min(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters);

                if (parameters != null && parameters.Count > 0)
                {
                    string firstItem = Process(parameters[0]);

                    int intValue = 0;
                    if (Int32.TryParse(firstItem, out intValue))
                    {
                        for (int i = 1; i < parameters.Count; i++)
                        {
                            string item = Process(parameters[i]);

                            int itemValue = 0;
                            if (Int32.TryParse(item, out itemValue))
                            {
                                // Same rules as Max; Min(4, 2, 8) gives "2".
                                if (itemValue < intValue)
                                    intValue = itemValue;
                            }
                        }
                        return intValue.ToString();
                    }
                }
            }
            return null;
        }

         /// <summary>
        /// Temp variables storage within a expression execution
        /// 1. Name of the variable
        /// 2. Optional value of the variable
        /// without a value returns the current value, otherwise assigns the new one
        /// </summary>
        public string TempVar(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters);

                if (parameters != null && parameters.Count > 0)
                {                  
                    // Reads search every entry with ExpressionAnalyzer.IsEqual, while writes use
                    // the dictionary indexer, which compares keys exactly. A missing name reads as
                    // null, since FirstOrDefault yields a default pair, and a write always returns
                    // null.
                    string name = Process(parameters[0]);

                    string newValue=null;
                    // Arguments past the second are ignored. A second argument that processes to
                    // null, such as a lookup that finds nothing, turns the write into a read.
                    if(parameters.Count>1)
                        newValue = Process(parameters[1]);

                    // No Value get the actual value, if not exists return null
                    if (newValue == null)
                        return m_TempVariables.Where(v => ExpressionAnalyzer.IsEqual(v.Key, name)).FirstOrDefault().Value;
                    
                    // Set new value     
                    m_TempVariables[name]=newValue;
                }
            }
            return null;
        }

         /// <summary>
        /// Pad left a String
        /// 1. String value
        /// 2. Number of characters
        /// 3. Character
        /// </summary>
        public string PadLeft(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters,3);

                if (parameters != null )
                {
                    string text = Process(parameters[0]);
                    var widthText = Process(parameters[1]);
                    string padText = Process(parameters[2]);

                    int width = 0;
                    // Needs integer width text and exactly one pad character. Padleft("7","3","0")
                    // gives "007", and a width not above the text length leaves the text
                    // unchanged. A negative width makes String.PadLeft throw
                    // ArgumentOutOfRangeException.
                    if (text != null && Int32.TryParse(widthText, out width) && padText != null && padText.Length == 1)
                    {
                        return text.PadLeft(width, padText[0]);
                    }
                }
            }

            // On failed checks the raw, unevaluated argument text is returned instead of null, so
            // it appears as-is in any enclosing Concat.
            return rawParameters;
        }

         /// <summary>
        /// Substring of a string
        /// 1. String value
        /// 2. Start Index
        /// 3. Length
        /// </summary>
        public string Substring(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 3);

                if (parameters != null)
                {
                    string text = Process(parameters[0]);
                    var startText = Process(parameters[1]);
                    string lengthText = Process(parameters[2]);

                    int length = 0;
                    int start = 0;
                    if (text != null && Int32.TryParse(startText, out start) && Int32.TryParse(lengthText, out length))
                    {
                        // Substring("ABCDEF","1","3") gives "BCD". A start or length outside the
                        // text makes String.Substring throw ArgumentOutOfRangeException instead of
                        // falling back.
                        return text.Substring(start, length);
                    }
                }
            }

            // Same raw-text fallback as PadLeft when an argument is missing or not an integer.
            return rawParameters;
        }


        /// <summary>
        /// XPath funtion
        /// 1. XPath string to evaluate
        /// 
        /// </summary>
        public string XPath(string rawParameters)
        {
            if (rawParameters != null && InputNode != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters,1);

                if (parameters != null)
                {
                    // The argument is not passed through Process: only the surrounding quotes are
                    // removed and \, turned back into ','. Nested functions inside an XPath are
                    // therefore not evaluated.
                    if (IsConstantString(parameters[0]))
                        parameters[0] = ExtractConstant(parameters[0]);

                    // The text is a composite format string with InputNode as item {0}, formatted
                    // by XPathFormatProvider. Literal braces in the XPath must be doubled, or
                    // String.Format throws FormatException.
                    object evaluated =  Navigator.Evaluate( String.Format(new XPathFormatProvider(), parameters[0], InputNode));

                    // Exactly one node yields that node's string value; an empty or multi-node
                    // result gives null.
                    if (evaluated is XPathNodeIterator && (evaluated as XPathNodeIterator).Count == 1)
                    {
                        (evaluated as XPathNodeIterator).MoveNext();
                        XPathNavigator result = ((XPathNodeIterator)evaluated).Current;
                        return result.Value;
                    }
                    else if (evaluated != null && !(evaluated is XPathNodeIterator) && !String.IsNullOrEmpty(evaluated.ToString()))
                    {
                        // Non-node results, such as from count() or boolean(), come back through
                        // ToString(); count(//Item) over three items gives "3". An empty string
                        // result becomes null.
                        return evaluated.ToString();
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            // Without InputNode, or when the argument split gives null, the raw argument text is
            // returned.
            return rawParameters;
        }

        /// <summary>
        /// Return the current date formated with the given format
        /// 1. ANY C# date format
        /// </summary>
        public string Date(string rawParameters)
        {
            if (rawParameters != null )
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters,1);

                if (parameters != null)
                {
                    var format = Process(parameters[0]);

                    // Formats the local DateTime.Now with any .NET format string; Date("HHmmss")
                    // gives hours, minutes and seconds as six digits. A format that .NET rejects
                    // throws FormatException.
                    if(format != null)
                        return DateTime.Now.ToString(format);
                }
            }

            return null;
        }

        /// <summary>
        /// Get a random number between a range
        /// 1. Start NUMBER
        /// 2. End Number
        /// </summary>
        public string Random(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters, 2);

                if (parameters != null)
                {
                    var startText = Process(parameters[0]);
                    var endText = Process(parameters[1]);

                    int start = 0;
                    int end = 0;

                    if (Int32.TryParse(startText, out start) && Int32.TryParse(endText, out end))
                    {
                        // The upper bound is exclusive: Random(1,10) gives 1 through 9,
                        // Random(5,5) gives 5, and a start above the end makes Next throw
                        // ArgumentOutOfRangeException.
                        return rnd.Next(start, end).ToString();
                    }
                }
            }

            return null;
        }

        // For(INDEX_VAR+1, 1,binData.length,"INDEX_VAR+".,",")
        /// <summary>
        /// Makes a 'for loop' and concatenate all the result in one string. Helper function to build list of parameters.
        /// 1. Index Variable name (INDEX)
        /// 2. Start index or Number expression
        /// 3. End index or Number expression
        /// 4..n. Value string to construct the full string
        /// </summary>
        public string For(string rawParameters)
        {
            if (rawParameters != null)
            {
                List<string> parameters = ExpressionAnalyzer.GetParameters(rawParameters);

                // At least four arguments are required: the index name, start, end and one or more
                // templates; fewer gives null.
                if (parameters != null && parameters.Count > 3)
                {
                    var indexVariableName = Process(parameters[0]);

                    var startStr = Process(parameters[1]);
                    var endStr = Process(parameters[2]);

                    int startInt = 0;
                    int endInt = 0;

                    StringBuilder sb = new StringBuilder();

                    // Both bounds are inclusive. A start above the end runs no pass, and since
                    // nothing is appended the result is null, as it is when either bound is not an
                    // integer.
                    if (Int32.TryParse(startStr, out startInt) && Int32.TryParse(endStr, out endInt))
                    {
                        // Iterate value params using int
                        for (int i = startInt; i <= endInt; i++)
                        {                        
                            // Iterate string params and append if !empty
                            for (int inner = 3; inner < parameters.Count; inner++)
                            {
                                var v = parameters[inner];

                                if (v != null)
                                    v = v.Replace(indexVariableName, i.ToString()); 

                                var processedValue = Process(v);

                                // Templates that evaluate to null, such as state-changing calls,
                                // add nothing but still run on every pass.
                                if (processedValue != null)
                                    sb.Append(processedValue);
                            }
                        }
                    }

                    if (sb.Length > 0)
                        return sb.ToString();
                }
            }

            return null;
        }

        #region Utils

        public string ExtractConstant(string expression)
        {
            if (IsConstantString(expression))
            {
                // Drops the first and last characters, the quotes, and turns each \, into a comma,
                // so a quoted A\,B gives A,B. Quotes inside the text are kept as they are.
                string trimmed = expression.Trim();
                return trimmed.Substring(1, trimmed.Length - 2).Replace("\\,", ",");
            }
            
            // Text that is not a quoted constant gives null.
            return null;
        }

        public bool IsConstantString(string expression)
        {
            // Checked on trimmed text: it needs at least two characters and must start and end
            // with a double quote. A lone quote therefore fails, while two quotes pass and extract
            // to an empty string.
            return (expression != null && expression.Trim().Length >= 2 && expression.Trim().StartsWith("\"") && expression.Trim().EndsWith("\""));
        }

        #endregion
    }
}
