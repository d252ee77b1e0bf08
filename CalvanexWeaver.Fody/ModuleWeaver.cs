using Fody;
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvanexWeaver.Fody
{
    // Sets the string that each [ReplaceWithCompileInfo] property's getter returns to the compile info:
    // the assembly's version and the build time (UTC).
    public class ModuleWeaver : BaseModuleWeaver
    {
        public override void Execute()
        {
            // Version and time are taken once per weave, so every marked getter in the module gets
            // the same text, shaped "version (yyyy-MM-dd HH:mm:ss UTC)".
            string info = $"{ModuleDefinition.Assembly.Name.Version} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)";
            var getters = from type in ModuleDefinition.GetTypes()
                          from property in type.Properties
                          where property.GetMethod != null && property.CustomAttributes.Any(a => a.AttributeType.Name == "ReplaceWithCompileInfoAttribute")
                          select property.GetMethod;
            // Every string literal in a marked getter is replaced, not only the returned one.
            foreach (var instruction in getters.SelectMany(g => g.Body.Instructions).Where(i => i.OpCode == OpCodes.Ldstr))
            {
                instruction.Operand = info;
            }
        }

        public override IEnumerable<string> GetAssembliesForScanning() => Enumerable.Empty<string>();
    }
}
