// The mod system's internal services are tested from the xunit project.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("TowerDefense.Tests")]
