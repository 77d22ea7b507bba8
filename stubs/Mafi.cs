// Stand-in of the host game (Mafi engine): the core, proto and mod types that the mod calls, written
// for this project so the mod can run without the game. Not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi {
    public static class Log {
        public static void Warning(string message) => Console.Error.WriteLine("Warning: " + message);
    }

    /// <summary>An optional reference: HasValue is false for null.</summary>
    public readonly struct Option<T> where T : class {
        public readonly T Value;

        public Option(T value) {
            this.Value = value;
        }

        public bool HasValue => this.Value != null;

        public static implicit operator Option<T>(T value) => new Option<T>(value);
    }

    public readonly record struct ColorRgba(byte R, byte G, byte B, byte A) {
        /// <summary>Reads "#RRGGBB" as an opaque color.</summary>
        public static ColorRgba FromHex(string hex) {
            int rgb = int.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new ColorRgba((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }
    }
}

namespace Mafi.Localization {
    public readonly record struct LocStr(string Value) {
        public override string ToString() => this.Value;
    }

    public static class LocStrExtensions {
        public static LocStr AsLoc(this string text) => new LocStr(text);
    }
}

namespace Mafi.Core.Prototypes {
    public readonly record struct ProtoId(string Value);

    public readonly record struct ProtoStrings(LocStr Name);

    public abstract class Proto {
        public readonly ProtoId Id;
        public readonly ProtoStrings Strings;

        protected Proto(string id, string name) {
            this.Id = new ProtoId(id);
            this.Strings = new ProtoStrings(name.AsLoc());
        }
    }

    public sealed class ProductProto : Proto {
        public ProductProto(string id, string name) : base(id, name) {
        }
    }

    public sealed class ProtosDb {
        private readonly List<Proto> m_protos = new List<Proto>();

        public void Add(Proto proto) => this.m_protos.Add(proto);

        /// <summary>The protos that are of protoType or derive from it, in the order they were added.</summary>
        public IEnumerable<Proto> All(Type protoType) => this.m_protos.Where(protoType.IsInstanceOfType);
    }
}

namespace Mafi.Core.Entities {
    public interface IEntityAssignedWithVehicles {
    }
}

namespace Mafi.Core.Entities.Dynamic {
    public sealed class FuelTankProto {
        public readonly ProductProto Product;

        public FuelTankProto(ProductProto product) {
            this.Product = product;
        }
    }

    public abstract class DrivingEntityProto : Proto {
        public readonly int UIOrder;
        public readonly Option<FuelTankProto> FuelTankProto;

        protected DrivingEntityProto(string id, string name, int uiOrder, FuelTankProto fuelTank) : base(id, name) {
            this.UIOrder = uiOrder;
            this.FuelTankProto = fuelTank;
        }
    }

    public sealed class ExcavatorProto : DrivingEntityProto {
        public ExcavatorProto(string id, string name, int uiOrder, FuelTankProto fuelTank) : base(id, name, uiOrder, fuelTank) {
        }
    }

    public sealed class TruckProto : DrivingEntityProto {
        public TruckProto(string id, string name, int uiOrder, FuelTankProto fuelTank) : base(id, name, uiOrder, fuelTank) {
        }
    }
}

namespace Mafi.Core.Mods {
    /// <summary>What the game calls on a mod's entry class after creating it.</summary>
    public interface IMod {
        void Initialize();
    }
}

namespace Mafi.Unity.Ui {
    public sealed class UiContext {
        public readonly ProtosDb ProtosDb;

        public UiContext(ProtosDb protosDb) {
            this.ProtosDb = protosDb;
        }
    }
}
