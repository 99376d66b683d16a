// Stand-in for Microsoft SQL Server's EF6 provider manifest (datetimeoffset) over SQLite's, see stubs/SqlServer/README.md
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Xml;

namespace Meldevia.SqlServerStandIn
{
    /// <summary>
    /// SQLite's manifest plus SQL Server's store type "datetimeoffset" (EDM DateTimeOffset), so entities may have DateTimeOffset
    /// properties; their columns hold the local date and time (see StandInParameters, StandInDataReader).
    /// </summary>
    public sealed class StandInProviderManifest : DbProviderManifest
    {
        const string Offset = "datetimeoffset";
        public DbProviderManifest Sqlite { get; }
        readonly DbXmlEnabledProviderManifest offset;
        readonly PrimitiveType offsetType;

        public StandInProviderManifest(DbProviderManifest sqlite)
        {
            Sqlite = sqlite;
            offset = new OffsetManifest(sqlite.NamespaceName);
            offsetType = offset.GetStoreTypes().Single();
        }

        public override string NamespaceName => Sqlite.NamespaceName;
        public override ReadOnlyCollection<PrimitiveType> GetStoreTypes() => Sqlite.GetStoreTypes().Concat(new[] { offsetType }).ToList().AsReadOnly();
        public override ReadOnlyCollection<EdmFunction> GetStoreFunctions() => Sqlite.GetStoreFunctions();
        public override ReadOnlyCollection<FacetDescription> GetFacetDescriptions(EdmType edmType) => (edmType == offsetType ? offset : Sqlite).GetFacetDescriptions(edmType);

        public override TypeUsage GetEdmType(TypeUsage storeType) => (storeType.EdmType == offsetType ? offset : Sqlite).GetEdmType(storeType);

        public override TypeUsage GetStoreType(TypeUsage edmType)
            => ((edmType.EdmType as PrimitiveType)?.PrimitiveTypeKind == PrimitiveTypeKind.DateTimeOffset ? offset : Sqlite).GetStoreType(edmType);

        protected override XmlReader GetDbInformation(string informationType) => Sqlite.GetInformation(informationType);
        public override bool SupportsEscapingLikeArgument(out char escapeCharacter) => Sqlite.SupportsEscapingLikeArgument(out escapeCharacter);
        public override string EscapeLikeArgument(string argument) => Sqlite.EscapeLikeArgument(argument);
        public override bool SupportsInExpression() => Sqlite.SupportsInExpression();
        public override bool SupportsIntersectAndUnionAllFlattening() => Sqlite.SupportsIntersectAndUnionAllFlattening();

        /// <summary>An INSERT/UPDATE tree with its DateTimeOffset values as local DateTime values (SQLite's SQL generator has no DateTimeOffset).</summary>
        public static DbCommandTree WithoutOffsets(DbCommandTree tree)
        {
            var v = new OffsetsToDateTimes();
            if (tree is DbInsertCommandTree i) return new DbInsertCommandTree(i.MetadataWorkspace, i.DataSpace, i.Target, Clauses(i.SetClauses, v), i.Returning);
            if (tree is DbUpdateCommandTree u) return new DbUpdateCommandTree(u.MetadataWorkspace, u.DataSpace, u.Target, u.Predicate, Clauses(u.SetClauses, v), u.Returning);
            return tree;
        }

        static ReadOnlyCollection<DbModificationClause> Clauses(IEnumerable<DbModificationClause> clauses, OffsetsToDateTimes v)
            => clauses.Cast<DbSetClause>().Select(c => (DbModificationClause)DbExpressionBuilder.SetClause(c.Property, c.Value.Accept(v))).ToList().AsReadOnly();

        sealed class OffsetsToDateTimes : DefaultExpressionVisitor
        {
            static readonly TypeUsage DateTimeType = TypeUsage.CreateDefaultTypeUsage(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.DateTime));
            static bool IsOffset(TypeUsage t) => (t.EdmType as PrimitiveType)?.PrimitiveTypeKind == PrimitiveTypeKind.DateTimeOffset;
            /// <summary>
            /// DateTimeOffset constants in INSERT and UPDATE trees become their local DateTime, so
            /// the written offset is lost, whereas SQL Server's datetimeoffset column stores the
            /// offset together with the value.
            /// </summary>
            public override DbExpression Visit(DbConstantExpression e) => e.Value is DateTimeOffset o ? DbExpression.FromDateTime(o.LocalDateTime) : e;
            public override DbExpression Visit(DbNullExpression e) => IsOffset(e.ResultType) ? DateTimeType.Null() : e;
        }

        /// <summary>A manifest of the one type, read from XML as providers declare their types.</summary>
        sealed class OffsetManifest : DbXmlEnabledProviderManifest
        {
            public OffsetManifest(string ns) : base(XmlReader.Create(new StringReader(
                "<ProviderManifest Namespace=\"" + ns + "\" xmlns=\"http://schemas.microsoft.com/ado/2006/04/edm/providermanifest\"><Types>" +
                "<Type Name=\"" + Offset + "\" PrimitiveTypeKind=\"DateTimeOffset\"><FacetDescriptions><Precision Minimum=\"0\" Maximum=\"7\" DefaultValue=\"7\" Constant=\"false\" />" +
                "</FacetDescriptions></Type></Types><Functions /></ProviderManifest>"))) { }

            public override TypeUsage GetEdmType(TypeUsage storeType)
                => TypeUsage.CreateDateTimeOffsetTypeUsage(PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.DateTimeOffset), Precision(storeType));

            public override TypeUsage GetStoreType(TypeUsage edmType)
                => TypeUsage.CreateDateTimeOffsetTypeUsage(GetStoreTypes().Single(), Precision(edmType));

            protected override XmlReader GetDbInformation(string informationType) => null;

            static byte? Precision(TypeUsage type) => type.Facets.TryGetValue("Precision", false, out var p) && p.Value is byte b ? b : (byte?)null;
        }
    }
}
