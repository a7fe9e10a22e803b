using System;

namespace BelleFen.Application.Attributes
{
	/// <summary>The attribute to store Product details needed for registration as an assembly-level attribute.</summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public class ProductAttribute : Attribute
	{
		/// <summary>Reads the Product details, based on the assembly-level attribute values.</summary>
		public ProductAttribute(string id, string name)
			: this(id, name, false)
		{

		}

		/// <summary>Reads the Product details, based on the assembly-level attribute values.</summary>
		public ProductAttribute(string id, string name, bool ignore)
		{
			ID = id;
			Name = name;
			Ignore = ignore;

			ProcessDependencyFiles = true;
		}

		/// <summary>The ProductID associated with the server-side product registration.</summary>
		public string ID { get; private set; }

		/// <summary>The Product Name.</summary>
		public string Name { get; private set; }

		/// <summary>Ignore.</summary>
		public bool Ignore { get; set; }

		/// <summary>ProcessDependencyFiles.</summary>
		public bool ProcessDependencyFiles { get; set; }
	}
}
