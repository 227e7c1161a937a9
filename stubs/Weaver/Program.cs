// Build-time replacement of the networking library's IL weaver, written for this project: run by
// Directory.Build.targets on each assembly that references Mirror, right after it compiles. Each
// [Command] and [TargetRpc] method gets a prologue that hands the call to Mirror.RemoteCalls
// (its name and its arguments) and returns when that sent it to the other side; else the body
// runs as written. A woven assembly holds a marker type, so a second run leaves it alone.
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

namespace UOClone.Weaver
{
    public static class Program
    {
        private const string Marker = "<RemoteCallsWoven>";

        /// <summary>Weaves the assembly at args[0] in place, with its symbols when it has them;
        /// the other arguments are the folders of the assemblies it references.</summary>
        public static void Main(string[] args)
        {
            bool symbols = File.Exists(Path.ChangeExtension(args[0], ".pdb"));
            using var resolver = new DefaultAssemblyResolver();
            foreach (string dir in args[1..]) resolver.AddSearchDirectory(dir);
            using var assembly = AssemblyDefinition.ReadAssembly(args[0],
                new ReaderParameters { ReadWrite = true, ReadSymbols = symbols, AssemblyResolver = resolver });
            ModuleDefinition module = assembly.MainModule;
            AssemblyNameReference mirror = module.AssemblyReferences.FirstOrDefault(a => a.Name == "Mirror");
            if (mirror == null || module.GetType("Mirror", Marker) != null) return;
            foreach (MethodDefinition method in module.GetTypes().SelectMany(t => t.Methods).Where(m => m.HasBody))
            {
                string kind = method.CustomAttributes.Select(a => a.AttributeType.FullName)
                    .FirstOrDefault(n => n is "Mirror.CommandAttribute" or "Mirror.TargetRpcAttribute");
                if (kind != null) Weave(module, method, Send(module, mirror, kind["Mirror.".Length..^"Attribute".Length]));
            }
            module.Types.Add(new TypeDefinition("Mirror", Marker, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
            assembly.Write(new WriterParameters { WriteSymbols = symbols });
        }

        /// <summary>Mirror.RemoteCalls.Command or .TargetRpc: bool (NetworkBehaviour, string, object[]).</summary>
        private static MethodReference Send(ModuleDefinition module, AssemblyNameReference mirror, string name)
        {
            var send = new MethodReference(name, module.TypeSystem.Boolean, new TypeReference("Mirror", "RemoteCalls", module, mirror));
            send.Parameters.Add(new ParameterDefinition(new TypeReference("Mirror", "NetworkBehaviour", module, mirror)));
            send.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
            send.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));
            return send;
        }

        /// <summary>Puts before the body: if (send(this, "Name", new object[] { args... })) return;</summary>
        private static void Weave(ModuleDefinition module, MethodDefinition method, MethodReference send)
        {
            method.Body.SimplifyMacros();
            ILProcessor il = method.Body.GetILProcessor();
            Instruction body = method.Body.Instructions[0];
            void Put(Instruction i) => il.InsertBefore(body, i);
            Put(il.Create(OpCodes.Ldarg_0));
            Put(il.Create(OpCodes.Ldstr, method.Name));
            Put(il.Create(OpCodes.Ldc_I4, method.Parameters.Count));
            Put(il.Create(OpCodes.Newarr, module.TypeSystem.Object));
            foreach (ParameterDefinition p in method.Parameters)
            {
                Put(il.Create(OpCodes.Dup));
                Put(il.Create(OpCodes.Ldc_I4, p.Index));
                Put(il.Create(OpCodes.Ldarg, p));
                if (p.ParameterType.IsValueType) Put(il.Create(OpCodes.Box, p.ParameterType));
                Put(il.Create(OpCodes.Stelem_Ref));
            }
            Put(il.Create(OpCodes.Call, send));
            Put(il.Create(OpCodes.Brfalse, body));
            Put(il.Create(OpCodes.Ret));
            method.Body.OptimizeMacros();
        }
    }
}
