/*
 * Creates the factory for one stage of a channel chain. CreateFactory builds it from the previous
 * stage's channel and copies this metafactory's NextFactory onto it so the chain continues. It
 * then runs the AfterCreateFactory hook before returning the factory.
 */
namespace WelsaLor
{
    public abstract class DataChannelMetafactory
    {
        protected abstract DataChannelFactory CreateFactoryImpl(DataChannelContext context, IDataChannel prevChannel);
        private DataChannelMetafactory _nextFactory;

        public DataChannelMetafactory NextFactory { get { return _nextFactory; } set { _nextFactory = value; } }

        public DataChannelFactory CreateFactory(DataChannelContext context, IDataChannel prevChannel)
        {
            var factory = CreateFactoryImpl(context, prevChannel);
            factory.NextFactory = this.NextFactory;
            AfterCreateFactory(factory);
            return factory;
        }

        protected virtual void AfterCreateFactory(DataChannelFactory factory)
        {
        }
    }
}
