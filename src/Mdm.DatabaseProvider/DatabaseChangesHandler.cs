using Mdm.Models;

namespace Mdm.DatabaseProvider
{
    /// <summary>
    /// Tells its listeners of each device and application that a save added, changed or deleted.
    /// </summary>
    public class DatabaseChangesHandler
    {
        public enum DbChangeStatus
        {
            Created,
            Modified,
            Deleted
        }

        public class ChangeEventArgs<T> : EventArgs
        {
            public T Entity { get; set; }
            public DbChangeStatus Status { get; set; }
            public string TypeName { get; set; }
        }

        public event EventHandler<ChangeEventArgs<Application>> OnApplicationChange;
        public event EventHandler<ChangeEventArgs<Device>> OnDeviceChange;

        /// <summary>
        /// Raises the event of the entity's type; other entities are not reported.
        /// </summary>
        public void Raise(object entity, DbChangeStatus status)
        {
            switch (entity)
            {
                case Application application:
                    OnApplicationChange?.Invoke(this, new ChangeEventArgs<Application> { Entity = application, Status = status, TypeName = nameof(Application) });
                    break;
                case Device device:
                    OnDeviceChange?.Invoke(this, new ChangeEventArgs<Device> { Entity = device, Status = status, TypeName = nameof(Device) });
                    break;
            }
        }
    }
}
