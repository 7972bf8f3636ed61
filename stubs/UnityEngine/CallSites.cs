// Stand-in for the Unity engine: which GetComponent* calls of the game only test whether an object holds a
// component (e.g. "var c = x.GetComponent<T>(); if (c != null) ..."). Scenes and prefabs are not written, so a
// missing component is added where the code needs one; where the calling method only compares what it gets
// with null, the component is optional and stays absent. Read from the calling method's IL, cached.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;

namespace UnityEngine
{
	internal static class CallSites
	{
		static readonly OpCode[] s_OneByte = new OpCode[256];
		static readonly OpCode[] s_TwoByte = new OpCode[256];
		static readonly Dictionary<(MethodBase, Type), bool> s_Cache = new Dictionary<(MethodBase, Type), bool>();

		static CallSites()
		{
			foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				OpCode op = (OpCode)f.GetValue(null);
				if (op.Size == 1) s_OneByte[op.Value & 0xff] = op;
				else s_TwoByte[op.Value & 0xff] = op;
			}
		}

		// True when the code that called into the engine only tests what its GetComponent* calls for this type
		// give (false when the engine asked for itself, e.g. from a message it sent).
		internal static bool OnlyTested(Type type)
		{
			MethodBase method = Caller();
			if (method == null) return false;
			bool tested;
			if (!s_Cache.TryGetValue((method, type), out tested))
				s_Cache[(method, type)] = tested = OnlyTestedIn(method, type);
			return tested;
		}

		// The names of the fields of this type that the code that called into the engine sets itself.
		internal static HashSet<string> SetByCaller(Type type)
		{
			HashSet<string> names = new HashSet<string>();
			MethodBase method = Caller();
			if (method == null || method.GetMethodBody() == null) return names;
			foreach (Instruction i in Decode(method.GetMethodBody().GetILAsByteArray()))
			{
				FieldInfo f = i.Op == OpCodes.Stfld ? Member(method, (int)i.Operand) as FieldInfo : null;
				if (f != null && f.DeclaringType.IsAssignableFrom(type)) names.Add(f.Name);
			}
			return names;
		}

		// The game's method that called into the engine (null when the engine asked for itself).
		static MethodBase Caller()
		{
			foreach (StackFrame frame in new StackTrace(2, false).GetFrames())
			{
				MethodBase method = frame.GetMethod();
				if (method != null && method.Module.Assembly == typeof(Object).Assembly) continue;
				if (method == null || method.Module.Assembly.IsDynamic || method.Module.Assembly == typeof(object).Assembly) return null;
				return method;
			}
			return null;
		}

		struct Instruction
		{
			public OpCode Op;
			public long Operand;
		}

		static bool OnlyTestedIn(MethodBase method, Type type)
		{
			MethodBody body;
			try
			{
				body = method.GetMethodBody();
			}
			catch (InvalidOperationException)
			{
				return false;
			}
			if (body == null) return false;
			List<Instruction> code = Decode(body.GetILAsByteArray());
			bool found = false;
			for (int i = 0; i < code.Count; i++)
			{
				if (code[i].Op.OperandType != OperandType.InlineMethod) continue;
				MethodBase target = Resolve(method, (int)code[i].Operand);
				if (target == null || !target.Name.StartsWith("GetComponent") || target.DeclaringType.Assembly != typeof(Object).Assembly) continue;
				Type asked = target.IsGenericMethod ? target.GetGenericArguments()[0] : (target as MethodInfo)?.ReturnType;
				if (asked != type) continue;
				found = true;
				if (!TestedAfter(method, code, i + 1)) return false;
			}
			return found;
		}

		// What follows the call: kept in a local and loaded again, then compared with null or taken as a bool.
		static bool TestedAfter(MethodBase method, List<Instruction> code, int i)
		{
			i = SkipNops(code, i);
			int stored = LocalIndex(code, i, OpCodes.Stloc_0, OpCodes.Stloc_S, OpCodes.Stloc);
			if (stored >= 0)
			{
				i = SkipNops(code, i + 1);
				if (LocalIndex(code, i, OpCodes.Ldloc_0, OpCodes.Ldloc_S, OpCodes.Ldloc) != stored) return false;
				i = SkipNops(code, i + 1);
			}
			if (i >= code.Count) return false;
			OpCode op = code[i].Op;
			if (op == OpCodes.Brtrue || op == OpCodes.Brtrue_S || op == OpCodes.Brfalse || op == OpCodes.Brfalse_S) return true;
			if (op == OpCodes.Call && IsObjectOperator(method, code[i], "op_Implicit")) return true;
			if (op != OpCodes.Ldnull) return false;
			i = SkipNops(code, i + 1);
			if (i >= code.Count) return false;
			op = code[i].Op;
			return op == OpCodes.Ceq || op == OpCodes.Cgt_Un || op == OpCodes.Beq || op == OpCodes.Beq_S || op == OpCodes.Bne_Un || op == OpCodes.Bne_Un_S
				|| (op == OpCodes.Call && (IsObjectOperator(method, code[i], "op_Equality") || IsObjectOperator(method, code[i], "op_Inequality")));
		}

		static bool IsObjectOperator(MethodBase method, Instruction call, string name)
		{
			MethodBase target = Resolve(method, (int)call.Operand);
			return target != null && target.Name == name && target.DeclaringType == typeof(Object);
		}

		static int SkipNops(List<Instruction> code, int i)
		{
			while (i < code.Count && code[i].Op == OpCodes.Nop) i++;
			return i;
		}

		// The local that a stloc/ldloc instruction names, or -1.
		static int LocalIndex(List<Instruction> code, int i, OpCode first, OpCode shortForm, OpCode longForm)
		{
			if (i >= code.Count) return -1;
			OpCode op = code[i].Op;
			if (op.Size == 1 && op.Value >= first.Value && op.Value <= first.Value + 3) return op.Value - first.Value;
			if (op == shortForm || op == longForm) return (int)code[i].Operand;
			return -1;
		}

		static MethodBase Resolve(MethodBase method, int token) { return Member(method, token) as MethodBase; }

		static MemberInfo Member(MethodBase method, int token)
		{
			try
			{
				Type[] typeArgs = method.DeclaringType != null && method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericArguments() : null;
				Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : null;
				return method.Module.ResolveMember(token, typeArgs, methodArgs);
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		static List<Instruction> Decode(byte[] il)
		{
			List<Instruction> code = new List<Instruction>();
			int pos = 0;
			while (pos < il.Length)
			{
				OpCode op = il[pos] == 0xFE ? s_TwoByte[il[++pos]] : s_OneByte[il[pos]];
				pos++;
				long operand = 0;
				switch (op.OperandType)
				{
					case OperandType.InlineNone: break;
					case OperandType.ShortInlineBrTarget:
					case OperandType.ShortInlineI:
					case OperandType.ShortInlineVar: operand = il[pos]; pos += 1; break;
					case OperandType.InlineVar: operand = BitConverter.ToUInt16(il, pos); pos += 2; break;
					case OperandType.InlineI8:
					case OperandType.InlineR: pos += 8; break;
					case OperandType.InlineSwitch: pos += 4 + 4 * BitConverter.ToInt32(il, pos); break;
					default: operand = BitConverter.ToInt32(il, pos); pos += 4; break;
				}
				code.Add(new Instruction { Op = op, Operand = operand });
			}
			return code;
		}
	}
}
