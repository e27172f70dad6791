/*
 * Rewrites the CodeDom class declaration `td` (and its namespace `ns`) built for a designed root
 * object, mostly by editing the statements of the initialize method. The rewrites drop fields
 * typed `VPL.Class` and promote their value locals to fields, add a `ServiceContract` interface
 * for a remoting host, and strip `ComponentResourceManager` lookups for web services. They also
 * wire project resources to properties (or write per-language resource lists for web pages) and
 * redirect custom events through `GetEventHolder`. The methods share `td`, `ns`, `_rootClassId`,
 * `_project` and the `_useResources` flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.IO;
using System.Windows.Forms;
using EvriTor;
using MathExp;
using XmlSerializer;
using LimnorDesigner;
using ProgElements;
using System.CodeDom.Compiler;
using System.CodeDom;
using VSPrj;
using Limnor.Drawing2D;
using XmlUtility;
using WindowsUtility;
using System.Globalization;
using VPL;
using System.ServiceModel;
using LimnorDesigner.MenuUtil;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using LimnorDesigner.Property;
using LimnorDesigner.ResourcesManager;
using Limnor.Remoting.Host;
using Limnor.WebBuilder;
using Limnor.WebServerBuilder;
using System.Collections.Specialized;
using MathItem;
using ProgElements.DesignerView;
using ProgElements.DesignerModel;

namespace EvriTor
{
	partial class CodeCompiler : BasicDesignerLoader, IObjectFactory, ILimnorCodeCompiler, IWebServerCompiler
	{
		#region private methods
		/// <summary>
		/// Removals and additions are gathered in lists and applied only after the loop, because
		/// `td.Members` is being enumerated and changing a `CollectionBase`-backed collection
		/// mid-enumeration makes the enumerator throw.
		/// </summary>
		private void removeFieldsFromParents()
		{
			// For the entry-point class, every member's attributes are replaced outright with
			// private static, which discards any earlier access or scope bits.
			bool isParent = IsEntryPoint;
			ArrayList al = null;
			List<CodeMemberField> fieldsToBeRemoved = new List<CodeMemberField>();
			List<CodeMemberField> fieldsToBeAdded = new List<CodeMemberField>();
			ArrayList memberToRemoved = new ArrayList();
			foreach (CodeTypeMember mp in td.Members)
			{
				if (isParent)
				{
					mp.Attributes = MemberAttributes.Static | MemberAttributes.Private;
				}
				if (mp is CodeMemberField)
				{
					CodeMemberField cf = (CodeMemberField)mp;
					if (cf != null)
					{
						// A field whose type base name is exactly "VPL.Class" is removed from the
						// class. It is also remembered in `fieldsToBeRemoved` so its setup
						// statements in InitializeComponent can be found and removed below.
						if (String.CompareOrdinal(cf.Type.BaseType, "VPL.Class") == 0)
						{
							memberToRemoved.Add(mp);
							fieldsToBeRemoved.Add(cf);
							cf = null;
						}
					}
					if (cf != null)
					{
						if (al != null)
						{
							foreach (string s in al)
							{
								if (s == cf.Name)
								{
									memberToRemoved.Add(cf);
									break;
								}
							}
						}
					}
				}
				else if (mp is CodeMemberMethod)
				{
					CodeMemberMethod mm = (CodeMemberMethod)mp;
					//Remove member variable initiation
					if (String.CompareOrdinal(mm.Name, "InitializeComponent") == 0)
					{
						List<CodeStatement> statementsToBeRemoved = new List<CodeStatement>();
						if (al != null)
						{
							foreach (CodeStatement cs in mm.Statements)
							{
								if (cs is CodeAssignStatement)
								{
									CodeAssignStatement ae = (CodeAssignStatement)cs;
									if (ae.Left is CodeFieldReferenceExpression &&
										ae.Right is CodeObjectCreateExpression)
									{
										CodeFieldReferenceExpression cfr = (CodeFieldReferenceExpression)ae.Left;
										foreach (string t in al)
										{
											if (cfr.FieldName == t)
											{
												statementsToBeRemoved.Add(cs);
												break;
											}
										}
									}
								}
								else if (cs is CodeExpressionStatement)
								{
									CodeExpressionStatement ce = (CodeExpressionStatement)cs;
									if (ce.Expression is CodeMethodInvokeExpression)
									{
										CodeMethodInvokeExpression cmi = (CodeMethodInvokeExpression)ce.Expression;
										if (String.CompareOrdinal(cmi.Method.MethodName, "Add") == 0 &&
											cmi.Method.TargetObject is CodePropertyReferenceExpression &&
											String.CompareOrdinal(((CodePropertyReferenceExpression)cmi.Method.TargetObject).PropertyName, "Controls") == 0 &&
											cmi.Parameters != null &&
											cmi.Parameters.Count == 1 &&
											cmi.Parameters[0] is CodeFieldReferenceExpression
											)
										{
											CodeFieldReferenceExpression cfr = (CodeFieldReferenceExpression)cmi.Parameters[0];
											foreach (string t in al)
											{
												if (cfr.FieldName == t)
												{
													statementsToBeRemoved.Add(cs);
													break;
												}
											}
										}
									}
								}
							}
							foreach (CodeStatement cs in statementsToBeRemoved)
							{
								mm.Statements.Remove(cs);
							}
						}
						// Second pass over InitializeComponent. It drops direct assignments to a
						// removed field, e.g. `this.cls1 = ...`, and assignments to any property
						// of such a field, e.g. `this.cls1.Name = ...`.
						statementsToBeRemoved = new List<CodeStatement>();
						Dictionary<string, string> lstFieldVars = new Dictionary<string, string>();
						foreach (CodeStatement cs in mm.Statements)
						{
							if (cs is CodeAssignStatement)
							{
								CodeAssignStatement ae = (CodeAssignStatement)cs;
								if (ae.Left is CodeFieldReferenceExpression)
								{
									CodeFieldReferenceExpression cfr = (CodeFieldReferenceExpression)ae.Left;
									foreach (CodeMemberField cmf in fieldsToBeRemoved)
									{
										if (cfr.FieldName == cmf.Name)
										{
											statementsToBeRemoved.Add(cs);
											break;
										}
									}
								}
								else if (ae.Left is CodePropertyReferenceExpression)
								{
									CodePropertyReferenceExpression cp = (CodePropertyReferenceExpression)ae.Left;
									if (cp.TargetObject is CodeFieldReferenceExpression)
									{
										CodeFieldReferenceExpression cfr = (CodeFieldReferenceExpression)cp.TargetObject;
										// Only `this.field.Property` targets qualify. For
										// `this.cls1.ObjectValue = obj1` the statement is removed
										// and the pair cls1 -> obj1 is recorded, so the local
										// `obj1` can become a field.
										if (cfr.TargetObject is CodeThisReferenceExpression)
										{
											foreach (CodeMemberField cmf in fieldsToBeRemoved)
											{
												if (cfr.FieldName == cmf.Name)
												{
													statementsToBeRemoved.Add(cs);
													if (String.CompareOrdinal(cp.PropertyName, "ObjectValue") == 0)
													{
														if (ae.Right is CodeVariableReferenceExpression)
														{
															CodeVariableReferenceExpression cv = (CodeVariableReferenceExpression)ae.Right;
															// Keyed by field name; a second
															// ObjectValue-from-local assignment for the same
															// field would make `Add` throw ArgumentException.
															lstFieldVars.Add(cmf.Name, cv.VariableName);

														}
													}
													break;
												}
											}
										}
									}
								}
							}
						}//foreach (CodeStatement cs in mm.Statements)
						// Deletion happens after the enumeration of `mm.Statements` above has
						// finished.
						foreach (CodeStatement cs in statementsToBeRemoved)
						{
							mm.Statements.Remove(cs);
						}

						// Third pass: for each recorded local name, collect its declaration
						// statement from InitializeComponent.
						statementsToBeRemoved = new List<CodeStatement>();
						foreach (KeyValuePair<string, string> kvp in lstFieldVars)
						{
							foreach (CodeStatement cs in mm.Statements)
							{
								if (cs is CodeVariableDeclarationStatement)
								{
									CodeVariableDeclarationStatement cv = (CodeVariableDeclarationStatement)cs;
									if (cv.Name == kvp.Value)
									{
										statementsToBeRemoved.Add(cs);
									}
								}
							}
						}
						// Each declaration becomes a class field of the same type and name, and
						// its initializer becomes `this.name = init` inserted at index 1. For
						// example `Foo obj1 = new Foo();` turns into field `Foo obj1` plus
						// `this.obj1 = new Foo();`. Because every insert uses index 1, the first
						// existing statement stays ahead of them and later inserts land above
						// earlier ones.
						foreach (CodeStatement cs in statementsToBeRemoved)
						{
							mm.Statements.Remove(cs);
							CodeVariableDeclarationStatement cv = (CodeVariableDeclarationStatement)cs;
							CodeMemberField cmf = new CodeMemberField(cv.Type, cv.Name);
							fieldsToBeAdded.Add(cmf);
							CodeAssignStatement ce = new CodeAssignStatement(
								new CodeFieldReferenceExpression(
									new CodeThisReferenceExpression(),
									cv.Name),
								cv.InitExpression);
							mm.Statements.Insert(1, ce);
						}
						Dictionary<string, Dictionary<string, object>> positions = null;
						// Final scan of InitializeComponent; the `Location` branch acts only when
						// `positions` holds entries for the field.
						foreach (CodeStatement cs in mm.Statements)
						{
							if (cs is CodeAssignStatement)
							{
								CodeAssignStatement ce = (CodeAssignStatement)cs;
								if (positions != null)
								{
									if (ce.Left is CodePropertyReferenceExpression)
									{
										CodePropertyReferenceExpression cp = (CodePropertyReferenceExpression)ce.Left;
										if (String.CompareOrdinal(cp.PropertyName, "Location") == 0)
										{
											if (cp.TargetObject is CodeFieldReferenceExpression)
											{
												CodeFieldReferenceExpression cfr = (CodeFieldReferenceExpression)cp.TargetObject;
												if (cfr.TargetObject is CodeThisReferenceExpression)
												{
													if (positions.ContainsKey(cfr.FieldName))
													{
														Dictionary<string, object> pos = positions[cfr.FieldName];
														if (pos.ContainsKey("Location"))
														{
															object o = pos["Location"];
															if (o != null)
															{
																if (o is Point)
																{
																	Point pnt = (Point)o;
																	if (ce.Right is CodeObjectCreateExpression)
																	{
																		CodeObjectCreateExpression ccr = (CodeObjectCreateExpression)ce.Right;
																		// The created type only needs "Point" somewhere in
																		// its name, and the two constructor arguments are
																		// replaced by the stored X and Y.
																		if (ccr.CreateType.BaseType.IndexOf("Point") >= 0)
																		{
																			if (ccr.Parameters != null && ccr.Parameters.Count == 2)
																			{
																				ccr.Parameters[0] = new CodePrimitiveExpression(pnt.X);
																				ccr.Parameters[1] = new CodePrimitiveExpression(pnt.Y);
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
							else if (cs is CodeVariableDeclarationStatement)
							{
								// Declaring a `ComponentResourceManager` local marks the class as
								// using resources; this method only ever sets `_useResources` to
								// true.
								CodeVariableDeclarationStatement cre = (CodeVariableDeclarationStatement)cs;
								if (String.CompareOrdinal(cre.Type.BaseType, "System.ComponentModel.ComponentResourceManager") == 0)
								{
									_useResources = true;
								}
							}
						}
					}
				}
			}
			// Each added field is inserted at index 0, so promoted fields precede all other
			// members, in reverse order of `fieldsToBeAdded`.
			foreach (object mp in memberToRemoved)
			{
				td.Members.Remove((CodeTypeMember)mp);
			}
			foreach (CodeMemberField cf in fieldsToBeAdded)
			{
				td.Members.Insert(0, cf);
			}
		}
		/// <summary>
		/// The root object must be a RemotingHost, otherwise a DesignerException naming the class
		/// id is thrown before anything is added to `ns` or `td`.
		/// </summary>
		private void adjustForRemotingService()
		{
			RemotingHost rh = _rootObject as RemotingHost;
			if (rh == null)
			{
				throw new DesignerException("RemotingHost is not the root object for class {0}", this._rootClassId.ClassId);
			}
			string contractInterface = rh.ContractInterfaceName;
			// The contract interface is emitted as a public sibling type in the same namespace,
			// named by the host's ContractInterfaceName and marked `[ServiceContract]`.
			CodeTypeDeclaration ct = new CodeTypeDeclaration(contractInterface);
			ns.Types.Add(ct);
			ct.IsInterface = true;
			ct.Attributes = MemberAttributes.Public;

			ct.CustomAttributes.Add(new CodeAttributeDeclaration(new CodeTypeReference(typeof(ServiceContractAttribute))));

			// Only custom methods that are compiled and flagged as remoting service methods get a
			// signature in the interface; a null or empty method table yields an interface with no
			// members.
			Dictionary<string, MethodClass> mcs = _rootClassId.CustomMethods;
			if (mcs != null && mcs.Count > 0)
			{
				foreach (MethodClass m in mcs.Values)
				{
					if (!m.DoNotCompile)
					{
						if (m.IsRemotingServiceMethod)
						{
							CodeMemberMethod mm = this.createCodeDomMethod(m, false, true);
							ct.Members.Add(mm);
						}
					}
				}
			}
			// The class then implements the interface and overrides a protected read-only
			// `ContractInterface` property that returns `typeof(<interface>)`.
			td.BaseTypes.Add(contractInterface);
			CodeMemberProperty cp = new CodeMemberProperty();
			cp.Attributes = MemberAttributes.Family | MemberAttributes.Override;
			cp.HasGet = true;
			cp.HasSet = false;
			cp.Name = "ContractInterface";
			cp.Type = new CodeTypeReference(typeof(Type));
			this.td.Members.Add(cp);
			cp.GetStatements.Add(new CodeMethodReturnStatement(new CodeTypeOfExpression(contractInterface)));
		}
		/// <summary>
		/// Removes from the initialize method the first `ComponentResourceManager` local and every
		/// later assignment whose right side is a cast of a call on that variable, e.g.
		/// `this.x.Text = ((string)(resources.GetObject("...")));`. Without an initialize method,
		/// or without such a local, nothing is removed.
		/// </summary>
		private void adjustForWebService()
		{
			CodeMemberMethod cmm = getInitializeMethod();
			if (cmm != null)
			{
				List<CodeStatement> lst = new List<CodeStatement>();
				string v = null;
				for (int i = 0; i < cmm.Statements.Count; i++)
				{
					// Until the variable is found, only declarations are inspected; once `v` is
					// set it never resets, so a second resource-manager local is left alone.
					if (string.IsNullOrEmpty(v))
					{
						CodeVariableDeclarationStatement vs = cmm.Statements[i] as CodeVariableDeclarationStatement;
						if (vs != null)
						{
							if (string.Compare("System.ComponentModel.ComponentResourceManager", vs.Type.BaseType, StringComparison.Ordinal) == 0)
							{
								v = vs.Name;
								lst.Add(vs);
							}
						}
					}
					else
					{
						CodeAssignStatement csa = cmm.Statements[i] as CodeAssignStatement;
						if (csa != null)
						{
							CodeCastExpression ce = csa.Right as CodeCastExpression;
							if (ce != null)
							{
								CodeMethodInvokeExpression cmie = ce.Expression as CodeMethodInvokeExpression;
								if (cmie != null)
								{
									CodeVariableReferenceExpression cve = cmie.Method.TargetObject as CodeVariableReferenceExpression;
									if (cve != null)
									{
										if (string.CompareOrdinal(cve.VariableName, v) == 0)
										{
											lst.Add(cmm.Statements[i]);
										}
									}
								}
							}
						}
					}
				}
				foreach (CodeStatement cs in lst)
				{
					cmm.Statements.Remove(cs);
				}
			}
		}
		/// <summary>
		/// `ResourceMap` pairs properties with project resource ids. Nothing happens without
		/// entries or without project resources. Web pages get per-language value lists saved to
		/// disk; other projects get generated code that assigns resource values to the properties.
		/// </summary>
		private void addResourceMap()
		{
			Dictionary<IProperty, uint> resMap = _rootClassId.ResourceMap;
			if (resMap != null && resMap.Count > 0)
			{
				ProjectResources resources = _project.GetProjectSingleData<ProjectResources>();
				if (resources.HasResources)
				{
					if (_isWebPage)
					{
						// Languages come from the project's resources XML; with none, no page
						// resource lists are saved and no files are copied.
						IList<string> langs = XmlUtil.GetLanguages(_project.ResourcesXmlNode);
						if (langs != null && langs.Count > 0)
						{
							List<WebResourceFile> lstResFiles = new List<WebResourceFile>();
							Dictionary<string, StringCollection> lstResValues = new Dictionary<string, StringCollection>();
							StringCollection resValues;
							foreach (KeyValuePair<IProperty, uint> kv in resMap)
							{

								ResourcePointer rp = resources.GetResourcePointerById(kv.Value);
								if (rp != null)
								{
									// The default-language list is stored under the empty-string
									// key and created on first use.
									if (!lstResValues.TryGetValue(string.Empty, out resValues))
									{
										resValues = new StringCollection();
										lstResValues.Add(string.Empty, resValues);
									}
									string rs = rp.GetResourceString(string.Empty);
									if (rs == null)
									{
										rs = string.Empty;
									}
									// A file resource is tried as an absolute or working-directory
									// path first, then relative to ResourcesFolder. A found file
									// is queued for copying and its value becomes
									// "folder/filename", e.g. "logo.png" with WebFolderName
									// "images" gives "images/logo.png". A file that is not found
									// keeps its original string.
									if (rp.IsFile)
									{
										if (!string.IsNullOrEmpty(rs))
										{
											bool okFile = false;
											if (File.Exists(rs))
											{
												okFile = true;
											}
											else
											{
												string fp = Path.Combine(resources.ResourcesFolder, rs);
												if (File.Exists(fp))
												{
													rs = fp;
													okFile = true;
												}
											}
											if (okFile)
											{
												bool resMoved;
												// If the constructor reports the resource moved, its
												// `ResourceFile` replaces the path before the file
												// name is taken.
												WebResourceFile webFile = new WebResourceFile(rs, rp.WebFolderName, out resMoved);
												if (resMoved)
												{
													rs = webFile.ResourceFile;
												}
												rs = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", rp.WebFolderName, Path.GetFileName(rs));
												lstResFiles.Add(webFile);
											}
										}
									}
									// Single quotes are escaped with a backslash, e.g. `it's`
									// becomes `it\'s`.
									resValues.Add(rs.Replace("'", "\\'"));
									// Every language list receives exactly one entry per resolved
									// pointer, so all lists stay index-aligned with the default
									// list.
									foreach (string lang in langs)
									{
										if (!lstResValues.TryGetValue(lang, out resValues))
										{
											resValues = new StringCollection();
											lstResValues.Add(lang, resValues);
										}
										string rps = rp.GetResourceString(lang);
										if (rp.IsFile)
										{
											if (!string.IsNullOrEmpty(rps))
											{
												bool okFile = false;
												if (File.Exists(rps))
												{
													okFile = true;
												}
												else
												{
													string fp = Path.Combine(resources.ResourcesFolder, rps);
													if (File.Exists(fp))
													{
														rps = fp;
														okFile = true;
													}
												}
												if (okFile)
												{
													bool resMoved;
													// Language-specific files use the language name as
													// their web folder instead of WebFolderName, e.g.
													// "fr/logo.png".
													WebResourceFile webFile = new WebResourceFile(rps, lang, out resMoved);
													if (resMoved)
													{
														rps = webFile.ResourceFile;
													}
													rps = string.Format(CultureInfo.InvariantCulture, "{0}/{1}", lang, Path.GetFileName(rps));
													lstResFiles.Add(webFile);
												}
											}
										}
										// A missing or empty language value falls back to the
										// already resolved default value `rs`.
										if (string.IsNullOrEmpty(rps))
										{
											rps = rs;
										}
										resValues.Add(rps.Replace("'", "\\'"));
									}
								}
							}
							// The loop above adds a key only if at least one pointer resolved; if
							// none did, each language gets an empty resource list.
							savePageResourcs(string.Empty, lstResValues.TryGetValue(string.Empty, out resValues) ? resValues : new StringCollection());
							// The default list is saved first, then one list per language, and
							// finally all queued resource files are copied.
							foreach (string lang in langs)
							{
								savePageResourcs(lang, lstResValues.TryGetValue(lang, out resValues) ? resValues : new StringCollection());
							}
							copyWebResourceFiles(lstResFiles);
						}
					}
					else
					{
						// For the WinForm entry point the assignments end up in Main. Otherwise
						// they go into a generated handler that runs at initialization and on each
						// culture change.
						bool isWinForm = (this._project.ProjectType == EnumProjectType.WinForm && IsEntryPoint);
						MethodClass m00 = new MethodClass(this._rootClassId);
						m00.SetCompilerData(this);
						// The method id comes from the hash of a fresh Guid, and the name is "res"
						// plus its lowercase hex, e.g. id 0x1a2b gives "res1a2b".
						m00.MethodID = (uint)Guid.NewGuid().GetHashCode();
						m00.Parameters = new List<ParameterClass>();
						// `m00` mirrors the CodeDom method `cm` with the same sender/e parameters;
						// it serves as the method context for GetReferenceCode.
						ParameterClass p00 = new ParameterClass(typeof(object), "sender", m00);
						ParameterClass p01 = new ParameterClass(typeof(EventArgs), "e", m00);
						m00.Parameters.Add(p00);
						m00.Parameters.Add(p01);

						m00.Name = string.Format(CultureInfo.InvariantCulture, "res{0}", m00.MethodID.ToString("x"));
						CodeMemberMethod cm = new CodeMemberMethod();
						cm.Name = m00.Name;
						m00.MethodCode = cm;
						td.Members.Add(cm);
						cm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(object), "sender"));
						cm.Parameters.Add(new CodeParameterDeclarationExpression(typeof(EventArgs), "e"));

						CodeMemberMethod cmInit;
						if (isWinForm)
						{
							cmInit = getMainMethod();
						}
						else
						{
							cmInit = getInitializeMethod();
							if (cmInit == null)
							{
								// Without an initialize method there is nowhere to hook the
								// handler, so the build stops here.
								throw new DesignerException("InitializeComponent not found");
							}
						}
						// Resource expressions are cached by id, so properties sharing one
						// resource reuse a single `ResourcesClass.CodeName` reference. Ids with no
						// resource pointer produce no assignment.
						IEnumerator enumRes = resMap.GetEnumerator();
						Dictionary<uint, CodeExpression> resCode = new Dictionary<uint, CodeExpression>();
						while (enumRes.MoveNext())
						{
							KeyValuePair<IProperty, uint> kp = (KeyValuePair<IProperty, uint>)enumRes.Current;
							CodeExpression ce1 = ((IObjectPointer)(kp.Key)).GetReferenceCode(m00, cm.Statements, false);
							CodeExpression ce2 = null;
							if (!resCode.TryGetValue(kp.Value, out ce2))
							{
								ResourcePointer rp = resources.GetResourcePointerById(kp.Value);
								if (rp != null)
								{
									ce2 = new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(resources.ClassName), rp.CodeName);
									resCode.Add(kp.Value, ce2);
								}
							}
							if (ce2 != null)
							{
								CodeAssignStatement ca = new CodeAssignStatement(ce1, ce2);
								cm.Statements.Add(ca);
							}
						}
						// For the WinForm entry point the assignments are appended to Main and the
						// temporary handler is removed from the class again.
						if (isWinForm)
						{
							cmInit.Statements.AddRange(cm.Statements);
							td.Members.Remove(cm);
						}
						else
						{
							// The handler is attached to the static `ProjectCultureChanged` event
							// of the resources helper class. For a static root, both the delegate
							// target and the call target are the type rather than `this`.
							CodeEventReferenceExpression eventX = new CodeEventReferenceExpression(new CodeTypeReferenceExpression(resources.HelpClassName), "ProjectCultureChanged");
							CodeExpression thisObj;
							if (_rootClassId.IsStatic)
							{
								thisObj = new CodeTypeReferenceExpression(_rootClassId.Name);
							}
							else
							{
								thisObj = new CodeThisReferenceExpression();
							}
							// Unless the scan below moves it, both new statements land just before
							// the last existing statement; with 10 statements they become indices
							// 9 and 10.
							int pos = cmInit.Statements.Count - 1;
							CodeFieldReferenceExpression fe = eventX.TargetObject as CodeFieldReferenceExpression;
							if (fe != null)
							{
								for (int i = 0; i < cmInit.Statements.Count; i++)
								{
									CodeAssignStatement cas = cmInit.Statements[i] as CodeAssignStatement;
									if (cas != null)
									{
										if (cas.Left == (CodeExpression)eventX.TargetObject)
										{
											pos = i;
										}
										else
										{
											CodePropertyReferenceExpression cpe = cas.Left as CodePropertyReferenceExpression;
											if (cpe != null)
											{
												if (cpe.TargetObject == (CodeExpression)eventX.TargetObject)
												{
													pos = i;
												}
												else
												{
													CodeFieldReferenceExpression cfe = cpe.TargetObject as CodeFieldReferenceExpression;
													if (cfe != null)
													{
														if (fe.FieldName == cfe.FieldName)
														{
															pos = i;
														}
													}
												}
											}
										}
									}
								}
							}
							// The attach comes first, then a direct call with sender (`this`, or
							// null for a static root) and `EventArgs.Empty`. The `pos++` keeps the
							// call directly after the attach, so resources are applied once during
							// initialization and again whenever the culture changes.
							cmInit.Statements.Insert(pos++, new CodeAttachEventStatement(eventX, new CodeDelegateCreateExpression(new CodeTypeReference(typeof(EventHandler)), thisObj, cm.Name)));
							CodeExpressionStatement r = new CodeExpressionStatement();
							CodeMethodInvokeExpression rf = new CodeMethodInvokeExpression();
							r.Expression = rf;
							rf.Method = new CodeMethodReferenceExpression();
							rf.Method.MethodName = cm.Name;
							if (_rootClassId.IsStatic)
							{
								rf.Method.TargetObject = new CodeTypeReferenceExpression(_rootClassId.Name);
								rf.Parameters.Add(new CodePrimitiveExpression(null));
							}
							else
							{
								rf.Method.TargetObject = new CodeThisReferenceExpression();
								rf.Parameters.Add(new CodeThisReferenceExpression());
							}
							rf.Parameters.Add(new CodePropertyReferenceExpression(new CodeTypeReferenceExpression(typeof(EventArgs)), "Empty"));
							cmInit.Statements.Insert(pos++, r);
						}
					}
				}
			}
		}
		/// <summary>
		/// Rewrites event hookups in the initialize method for components that declare custom
		/// events. `this.f.Click += h` becomes `this.f.GetEventHolder("Click").Event += h` when the
		/// component reports "Click" as custom.
		/// </summary>
		private void supportICustomEventMethodDescriptor()
		{
			CodeMemberMethod cm = getInitializeMethod();
			if (cm != null)
			{
				Dictionary<string, ICustomEventMethodDescriptor> customDescriptors = new Dictionary<string, ICustomEventMethodDescriptor>();
				foreach (object obj in _objMap.Keys)
				{
					ICustomEventMethodDescriptor ce = obj as ICustomEventMethodDescriptor;
					if (ce != null)
					{
						// Descriptors are keyed by component site name; the lookup below matches
						// attached-event field names against these keys. Two components with the
						// same site name would make `Add` throw.
						customDescriptors.Add(((IComponent)ce).Site.Name, ce);
					}
				}
				if (customDescriptors.Count > 0)
				{
					for (int i = 0; i < cm.Statements.Count; i++)
					{
						CodeAttachEventStatement cat = cm.Statements[i] as CodeAttachEventStatement;
						if (cat != null)
						{
							CodeFieldReferenceExpression fr = cat.Event.TargetObject as CodeFieldReferenceExpression;
							{
								if (fr != null)
								{
									ICustomEventMethodDescriptor ce;
									if (customDescriptors.TryGetValue(fr.FieldName, out ce))
									{
										// Only events the component itself reports as custom are
										// redirected; ordinary events on the same component keep
										// their original attachment.
										if (((ICustomEventDescriptor)ce).IsCustomEvent(cat.Event.EventName))
										{
											// The event name moves into the `GetEventHolder`
											// argument, and the attachment then targets that
											// holder's `Event` member.
											CodeMethodInvokeExpression newRef = new CodeMethodInvokeExpression(cat.Event.TargetObject, "GetEventHolder", new CodePrimitiveExpression(cat.Event.EventName));
											cat.Event.EventName = "Event";
											cat.Event.TargetObject = newRef;
										}
									}
								}
							}
						}
					}
				}
			}
		}
		#endregion

	}
}
